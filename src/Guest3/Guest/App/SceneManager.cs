using System;

namespace ZalmeTro.Guest.App;

/// <summary>
/// Holds the scene the window draws
/// </summary>
public class SceneManager
{
    public IScene? CurrentScene { get; private set; }

    public void SwitchTo(IScene scene)
    {
        Console.WriteLine($"[SceneManager] {CurrentScene?.Name ?? "-"} -> {scene.Name}");
        CurrentScene?.OnExit();
        CurrentScene = scene;
        scene.OnEnter();
    }
}

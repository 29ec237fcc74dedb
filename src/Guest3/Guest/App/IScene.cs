namespace ZalmeTro.Guest.App;

/// <summary>
/// A screen of the window, drawn with ImGui each frame while it is the current scene
/// </summary>
public interface IScene
{
    string Name { get; }
    bool RequiresContinuousRendering { get; }

    void OnEnter();
    void OnRender(float deltaTime);
    void OnExit();
}

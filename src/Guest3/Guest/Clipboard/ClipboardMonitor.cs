using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ZalmeTro.Guest.Network;
using ZalmeTro.Guest.Rendering;
using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Guest.Clipboard
{
    /// <summary>
    /// Windows 클립보드 모니터링 (폴링)
    /// </summary>
    public class ClipboardMonitor : IDisposable
    {
        private readonly TcpConnection _connection;
        private Thread _monitorThread;
        private bool _enabled;
        // Win32 API imports
        
        [DllImport("User32.dll", SetLastError = true)]
        private static extern IntPtr SetClipboardViewer(IntPtr hWndNewViewer);
        
        [DllImport("User32.dll", SetLastError = true)]
        private static extern bool ChangeClipboardChain(IntPtr hWndRemove, IntPtr hWndNewNext);
        
        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        
        private const int WM_DRAWCLIPBOARD = 0x0308;
        private const int WM_CHANGECBCHAIN = 0x030D;

        public ClipboardMonitor(IntPtr hwnd, TcpConnection connection)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        }

        private string _lastText = "";

        /// <summary>
        /// 클립보드 모니터링 시작 (폴링 방식)
        /// </summary>
        public void Start()
        {
            if (_monitorThread?.IsAlive == true) return;
            
            _enabled = true;
            _monitorThread = new Thread(MonitorLoop) { IsBackground = true, Name = "ClipboardMonitor" };
            _monitorThread.Start();
            
            Console.WriteLine("[CLIPBOARD] Monitoring started (polling)");
        }

        /// <summary>
        /// 클립보드 모니터링 중지
        /// </summary>
        public void Stop()
        {
            _enabled = false;
            _monitorThread?.Join(1000);
            _monitorThread = null;
            
            Console.WriteLine("[CLIPBOARD] Monitoring stopped");
        }

        /// <summary>
        /// 클립보드 모니터링 루프 (폴링)
        /// </summary>
        private void MonitorLoop()
        {
            while (_enabled)
            {
                try
                {
                    Thread.Sleep(500); // 500ms 간격 폴링
                    
                    // Clipboard는 WinForms — STA 스레드에서 실행
                    var txtThread = new Thread(() => ProcessClipboardChange());
                    txtThread.TrySetApartmentState(ApartmentState.STA);
                    txtThread.Start();
                    txtThread.Join();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[CLIPBOARD] Monitor error: {ex.Message}");
                }
            }
        }

        private async void SendClipboardToServer(string text)
        {
            try
            {
                byte[] textBytes = System.Text.Encoding.UTF8.GetBytes(text);

                var packet = new ClipboardPacket
                {
                    DataType = ClipboardDataType.Text,
                    Data = textBytes
                };

                byte[] packetData = ClipboardPacketSerializer.Serialize(packet);

                await _connection.SendPacketAsync(PacketType.Clipboard, packetData);

                Console.WriteLine($"[CLIPBOARD] Sent to server: {text.Length} chars");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CLIPBOARD] Send error: {ex.Message}");
            }
        }

        /// <summary>
        /// 클립보드 모니터링 활성화/비활성화
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            _enabled = enabled;
            if (enabled) Start();
        }

        /// <summary>
        /// WM_DRAWCLIPBOARD 핸들러 (WndProc에서 호출)
        /// </summary>
        public void OnClipboardChanged()
        {
        }

        /// <summary>
        /// WM_CHANGECBCHAIN 핸들러 (WndProc에서 호출)
        /// </summary>
        public void OnChangeCbChain(IntPtr wParam, IntPtr lParam)
        {
        }

        /// <summary>
        /// 클립보드 변경 처리 (STA 스레드 내부)
        /// </summary>
        private void ProcessClipboardChange()
        {
            try
            {
                if (System.Windows.Forms.Clipboard.ContainsText())
                {
                    string text = System.Windows.Forms.Clipboard.GetText();
                    
                    // Echo 방지: SetClipboardFromData에서 복원한 텍스트는 재전송 안 함 (1초 이내 동일 텍스트)
                    bool isEcho = (DateTime.UtcNow - RenderingPipeline.LastClipboardSetTime).TotalSeconds < 1.0
                               && text == RenderingPipeline.LastClipboardSetText;
                    
                    if (!string.IsNullOrEmpty(text) && text != _lastText && !isEcho)
                    {
                        _lastText = text;
                        byte[] textData = System.Text.Encoding.UTF8.GetBytes(text);
                        var clipboardPacket = new ClipboardPacket
                        {
                            DataType = ClipboardDataType.Text,
                            Data = textData
                        };
                        Console.WriteLine($"[CLIPBOARD] Text copied: {text.Length} chars");
                        SendClipboardPacket(clipboardPacket);
                    }
                    else if (isEcho) _lastText = text;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CLIPBOARD] Error capturing clipboard: {ex.Message}");
            }
        }

        private void CollectFilesRecursively(string directoryPath, string relativePath, System.Collections.Generic.List<(string relativePath, string fullPath, bool isDir)> results)
        {
            try
            {
                results.Add((relativePath, directoryPath, true));
                
                // Files
                string[] files = System.IO.Directory.GetFiles(directoryPath);
                foreach (var f in files)
                {
                    string fName = System.IO.Path.GetFileName(f);
                    string fRelativePath = System.IO.Path.Combine(relativePath, fName);
                    results.Add((fRelativePath, f, false));
                }
                
                // Subdirectories
                string[] subDirs = System.IO.Directory.GetDirectories(directoryPath);
                foreach (var subDir in subDirs)
                {
                    string subDirName = new System.IO.DirectoryInfo(subDir).Name;
                    string subRelativePath = System.IO.Path.Combine(relativePath, subDirName);
                    CollectFilesRecursively(subDir, subRelativePath, results);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CLIPBOARD] Failed to read directory {directoryPath}: {ex.Message}");
            }
        }

        private async void SendClipboardPacket(ClipboardPacket packet, ZalmeTro.Guest.UI.TransferProgressForm progressForm = null)
        {
            try
            {
                byte[] payload = ClipboardPacketSerializer.Serialize(packet);
                await _connection.SendPacketAsync(PacketType.Clipboard, payload);
                Console.WriteLine($"[CLIPBOARD] Sent {packet.DataType} via TCP: {payload.Length} bytes");
                progressForm?.Complete();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CLIPBOARD] Failed to send: {ex.Message}");
                progressForm?.SetError(ex.Message);
            }
        }

        /// <summary>
        /// 리소스 정리
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}

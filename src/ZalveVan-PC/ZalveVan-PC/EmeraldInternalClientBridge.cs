/*
 * Sends short ASCII text commands over a named pipe to a client on the same machine and reports
 * whether that client acknowledged them. Both public methods go through TrySend. TrySend connects,
 * writes the message and waits for the pipe to drain. It then reads a single reply of up to 512
 * bytes and succeeds only if that reply starts with the expected acknowledgement prefix.
 */
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace GalreTo
{
    /// <summary>
    /// Bridge interno do launcher com o ZalveVan ClientScript.
    /// O servidor Emerald não recebe nenhuma informação do Windows, launcher, HWID, serial ou caminhos.
    /// A comunicação é apenas Windows -> cliente SA-MP local.
    /// </summary>
    internal sealed class EmeraldInternalClientBridge
    {
        private const string PipeName = "EmeraldPcClientBridge";

        public bool TryPing(out string response)
        {
            return TrySend("PING", 450, out response);
        }

        public bool TrySendHud(string payload, out string response)
        {
            // A null payload is sent as the bare prefix "HUD|".
            return TrySend("HUD|" + (payload ?? ""), 550, out response);
        }

        private static bool TrySend(string message, int timeoutMs, out string response)
        {
            response = "";
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    client.Connect(timeoutMs);
                    byte[] bytes = Encoding.ASCII.GetBytes(message ?? "");
                    client.Write(bytes, 0, bytes.Length);
                    client.Flush();
                    // The drain wait runs on a task so it can be bounded. Connect, drain and read
                    // each get the full timeoutMs, so one call can take up to three times that
                    // long.
                    if (!Task.Run(() => client.WaitForPipeDrain()).Wait(timeoutMs)) return false;
                    byte[] buffer = new byte[512];
                    Task<int> reading = client.ReadAsync(buffer, 0, buffer.Length);
                    if (!reading.Wait(timeoutMs)) return false;
                    int read = reading.Result;
                    if (read <= 0) return false;
                    response = Encoding.ASCII.GetString(buffer, 0, read);
                    // The prefix check ignores case. On a mismatch the method returns false, but
                    // the reply text stays in response.
                    return response.StartsWith("EMERALD_PC_CLIENT_OK|", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }
    }
}

/*
 * Forces TLS 1.2 for outgoing connections, allows one instance per session through a named mutex,
 * and runs the launcher window in preview mode when the exact argument "--preview" is present.
 */
using System;
using System.Net;
using System.Threading;
using System.Windows.Forms;

internal static class PatcherProgram
{
    [STAThread]
    private static void Main(string[] args)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        bool createdNew;
        // The mutex stays held for the whole of Application.Run and is released on dispose. A
        // second instance finds it already owned and exits after a notice.
        using (new Mutex(true, "Local\\PlumGalleriaPatcher", out createdNew))
        {
            if (!createdNew)
            {
                MessageBox.Show(
                    "Plum Galleria가 이미 실행 중입니다.",
                    ProductInfo.DisplayName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm(Array.IndexOf(args, "--preview") >= 0));
        }
    }
}

/*
 * Builds and drives a launcher window with a fixed two-column layout: an image panel on the left,
 * and on the right a status card with a progress bar and two buttons. Unless preview mode is on,
 * showing the window starts one operation. It fetches a release manifest through LauncherEngine,
 * installs the release if the installed copy is not current, then launches the game and closes.
 * The engine calls SetStage and UpdateDownloadProgress, possibly off the UI thread, and both move
 * their work back to the UI thread before touching controls. The flags operationActive and
 * operationComplete decide what the retry button, the cancel/close button and the closing prompt
 * do, so a running operation is paused rather than dropped.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PlumGalleriaLauncher.App;

internal sealed class LauncherForm : Form
{
    private readonly Label statusTitle;
    private readonly Label statusDetail;
    private readonly Label progressText;
    private readonly Label versionText;
    private readonly PlumProgressBar progressBar;
    private readonly Button actionButton;
    private readonly Button cancelButton;

    /// <summary>
    /// A new source is created on each StartOperation, and CancelOrClose and OnFormClosing cancel
    /// whichever source is current.
    /// </summary>
    private CancellationTokenSource cancellation;
    /// <summary>
    /// True from the start of StartOperation until its finally block. It blocks a second run and
    /// makes the cancel button cancel instead of close.
    /// </summary>
    private bool operationActive;
    /// <summary>
    /// Set before every Close that StartOperation issues and in both failure handlers, so
    /// OnFormClosing lets those closes through without asking.
    /// </summary>
    private bool operationComplete;
    /// <summary>
    /// The last fetched manifest; its display_version replaces the launcher version shown in the
    /// corner label.
    /// </summary>
    private ReleaseManifest currentManifest;

    /// <summary>
    /// When preview is true the form shows a fixed mid-download state and never starts an
    /// operation; otherwise the operation starts on the Shown event.
    /// </summary>
    internal LauncherForm(bool preview)
    {
        Text = ProductInfo.DisplayName;
        ClientSize = new Size(980, 560);
        MinimumSize = new Size(860, 520);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = Color.FromArgb(248, 245, 243);
        ForeColor = Color.FromArgb(42, 32, 38);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = NewFont(9F, FontStyle.Regular);

        // If icon extraction fails the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { }

        // The left column covers x 0 to 509 and the right panel starts at x 510, so together they
        // fill the 980-pixel-wide client area.
        var hero = new HeroPanel
        {
            Dock = DockStyle.None,
            Location = new Point(0, 0),
            Size = new Size(510, 560),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left,
            Padding = new Padding(42),
            HeroImage = ReadHeroImage()
        };
        Controls.Add(hero);

        var brand = new Label
        {
            Text = "PLUM GALLERIA",
            AutoSize = true,
            BackColor = Color.Transparent,
            ForeColor = Color.White,
            Font = NewFont(20F, FontStyle.Bold),
            Location = new Point(40, 40)
        };
        hero.Controls.Add(brand);

        var brandLine = new Label
        {
            Text = "with Haneul",
            AutoSize = true,
            BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(224, 211, 219),
            Font = NewFont(9.5F, FontStyle.Regular),
            Location = new Point(43, 76)
        };
        hero.Controls.Add(brandLine);

        // Anchored to the bottom so it stays near the lower edge of the image panel.
        var caption = new Label
        {
            Text = "3D 하이엔드 전시관 · Windows 10/11",
            AutoSize = true,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
            Location = new Point(43, 510),
            BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(224, 211, 219),
            Font = NewFont(9F, FontStyle.Regular)
        };
        hero.Controls.Add(caption);

        var panel = new Panel
        {
            Dock = DockStyle.None,
            Location = new Point(510, 0),
            Size = new Size(470, 560),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            Padding = new Padding(48, 42, 44, 32),
            BackColor = Color.FromArgb(248, 245, 243)
        };
        Controls.Add(panel);

        var eyebrow = new Label
        {
            Text = "PLUM GALLERIA PATCHER",
            AutoSize = true,
            ForeColor = Color.FromArgb(126, 55, 115),
            Font = NewFont(8.5F, FontStyle.Bold),
            Location = new Point(48, 44)
        };
        panel.Controls.Add(eyebrow);

        // Shows the launcher version at first and is overwritten with the client version once a
        // manifest arrives.
        versionText = new Label
        {
            Text = "런처 " + ProductInfo.LauncherVersion,
            AutoSize = true,
            ForeColor = Color.FromArgb(139, 127, 134),
            Font = NewFont(8.5F, FontStyle.Regular),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Location = new Point(352, 44)
        };
        panel.Controls.Add(versionText);

        var headline = new Label
        {
            Text = ProductInfo.DisplayName,
            AutoSize = true,
            ForeColor = Color.FromArgb(43, 29, 39),
            Font = NewFont(26F, FontStyle.Bold),
            Location = new Point(43, 78)
        };
        panel.Controls.Add(headline);

        var body = new Label
        {
            Text = "필요한 파일만 안전하게 확인하고,\n준비가 끝나면 전시관을 바로 엽니다.",
            AutoSize = false,
            Size = new Size(370, 54),
            ForeColor = Color.FromArgb(107, 94, 102),
            Font = NewFont(10F, FontStyle.Regular),
            Location = new Point(48, 130)
        };
        panel.Controls.Add(body);

        var statusShell = new Panel
        {
            Location = new Point(48, 214),
            Size = new Size(378, 181),
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };
        panel.Controls.Add(statusShell);

        statusTitle = new Label
        {
            Text = "실행 준비 중",
            AutoSize = false,
            Size = new Size(326, 29),
            Location = new Point(24, 24),
            ForeColor = Color.FromArgb(50, 35, 46),
            Font = NewFont(12F, FontStyle.Bold)
        };
        statusShell.Controls.Add(statusTitle);

        statusDetail = new Label
        {
            Text = "설치 상태를 확인합니다.",
            AutoSize = false,
            Size = new Size(326, 42),
            Location = new Point(24, 57),
            ForeColor = Color.FromArgb(116, 102, 110),
            Font = NewFont(9F, FontStyle.Regular)
        };
        statusShell.Controls.Add(statusDetail);

        progressBar = new PlumProgressBar
        {
            Location = new Point(24, 112),
            Size = new Size(328, 8),
            Value = 0
        };
        statusShell.Controls.Add(progressBar);

        progressText = new Label
        {
            Text = "0%",
            AutoSize = false,
            Size = new Size(328, 25),
            Location = new Point(24, 132),
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(126, 55, 115),
            Font = NewFont(8.5F, FontStyle.Bold)
        };
        statusShell.Controls.Add(progressText);

        // Hidden until a general failure. Clicking it reruns the whole operation, and
        // StartOperation ignores the click while a run is in progress.
        actionButton = new Button
        {
            Text = "다시 시도",
            Location = new Point(48, 420),
            Size = new Size(252, 48),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(126, 55, 115),
            ForeColor = Color.White,
            Font = NewFont(10F, FontStyle.Bold),
            Visible = false
        };
        actionButton.FlatAppearance.BorderSize = 0;
        actionButton.Click += delegate { StartOperation(); };
        panel.Controls.Add(actionButton);

        cancelButton = new Button
        {
            Text = "취소",
            Location = new Point(310, 420),
            Size = new Size(116, 48),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(248, 245, 243),
            ForeColor = Color.FromArgb(87, 72, 81),
            Font = NewFont(9.5F, FontStyle.Bold)
        };
        cancelButton.FlatAppearance.BorderColor = Color.FromArgb(197, 186, 192);
        cancelButton.Click += delegate { CancelOrClose(); };
        panel.Controls.Add(cancelButton);

        var footnote = new Label
        {
            Text = "전자서명된 배포 정보 · SHA-256 파일 검증 · 개인정보 수집 없음",
            AutoSize = false,
            Size = new Size(378, 36),
            Location = new Point(48, 490),
            ForeColor = Color.FromArgb(143, 130, 138),
            Font = NewFont(7.8F, FontStyle.Regular)
        };
        panel.Controls.Add(footnote);

        FormClosing += OnFormClosing;

        // Preview values are fixed text; this branch makes no engine or network call.
        if (preview)
        {
            SetStage(
                "전시관을 내려받고 있어요",
                "중단해도 다음 실행에서 이어받습니다.",
                62);
            progressText.Text = "62%  ·  510.4 MB / 822.4 MB  ·  18.7 MB/s";
            actionButton.Visible = false;
        }
        else
        {
            // Starting on Shown rather than in the constructor lets the window appear before the
            // first status update.
            Shown += delegate { StartOperation(); };
        }
    }

    /// <summary>
    /// The work from the manifest fetch onward sits in one try block, so its exceptions end in the
    /// pause handler or the error handler below.
    /// </summary>
    private async void StartOperation()
    {
        // Guards against a second run from the retry button while one is in progress.
        if (operationActive)
            return;

        operationActive = true;
        operationComplete = false;
        actionButton.Visible = false;
        cancelButton.Text = "취소";
        // Each run needs a fresh source, because a source that has been cancelled stays cancelled.
        cancellation = new CancellationTokenSource();

        // The two callbacks let the engine report stages and byte progress back to this form.
        var engine = new LauncherEngine(SetStage, UpdateDownloadProgress);

        try
        {
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, so the label updates and Close
                // calls after each await run there.
                currentManifest = await engine.GetManifestAsync(cancellation.Token).ConfigureAwait(true);
            }
            catch (Exception error)
            {
                LauncherLog.Write("manifest unavailable: " + error.Message);
                // A cancel during the check pauses like any other cancel instead of launching.
                if (!cancellation.IsCancellationRequested && LauncherEngine.CanLaunchInstalledCopyOffline())
                {
                    SetStage("설치된 전시관으로 시작합니다", "인터넷 연결이 없어 현재 버전을 실행합니다.", 100);
                    await Task.Delay(600).ConfigureAwait(true);
                    LauncherEngine.LaunchGame();
                    // Set before Close so OnFormClosing skips its pause prompt, even though
                    // operationActive is still true at this point.
                    operationComplete = true;
                    Close();
                    return;
                }
                // Rethrowing sends a cancellation to the pause handler and any other failure to
                // the error handler.
                throw;
            }

            versionText.Text = "클라이언트 " + currentManifest.display_version;

            // A current install skips the download. The short delay keeps the ready message
            // visible and can itself be cancelled.
            if (LauncherEngine.IsInstalledReleaseCurrent(currentManifest))
            {
                SetStage("전시관이 준비됐어요", "최신 버전입니다. 바로 실행합니다.", 100);
                await Task.Delay(450, cancellation.Token).ConfigureAwait(true);
            }
            else
            {
                await engine.InstallReleaseAsync(currentManifest, cancellation.Token).ConfigureAwait(true);
                // The pause after installing keeps the final stage message visible before launch.
                await Task.Delay(900, cancellation.Token).ConfigureAwait(true);
            }

            LauncherEngine.LaunchGame();
            operationComplete = true;
            Close();
        }
        catch (OperationCanceledException)
        {
            // Marked complete so the next close, from the button now labelled close or from the
            // window frame, goes through without the prompt.
            operationComplete = true;
            // Keeps the bar at its last value instead of resetting it.
            SetStage("다운로드를 일시중지했어요", "다음 실행에서 이어받을 수 있습니다.", progressBar.Value);
            progressText.Text = "진행 내용이 안전하게 보관되었습니다.";
            cancelButton.Text = "닫기";
            // Re-enables the button that CancelOrClose disabled.
            cancelButton.Enabled = true;
        }
        catch (Exception error)
        {
            LauncherLog.Write(error.ToString());
            operationComplete = true;
            SetStage("준비를 완료하지 못했어요", FriendlyError(error), progressBar.Value);
            progressText.Text = "인터넷 연결과 저장 공간을 확인한 뒤 다시 시도해 주세요.";
            actionButton.Visible = true;
            cancelButton.Text = "닫기";
            cancelButton.Enabled = true;
        }
        finally
        {
            operationActive = false;
        }
    }

    /// <summary>
    /// SecurityException here is the launcher's own type from Support.cs. Security, data and IO
    /// failures show their own message, HTTP failures show a fixed server message, and anything
    /// else shows a generic retry hint.
    /// </summary>
    private static string FriendlyError(Exception error)
    {
        if (error is SecurityException || error is InvalidDataException)
            return error.Message;
        if (error is IOException)
            return error.Message;
        if (error is HttpRequestException)
            return "배포 서버에 연결하지 못했습니다.";
        return "잠시 후 다시 시도해 주세요. 문제가 계속되면 홈페이지의 안내를 확인해 주세요.";
    }

    /// <summary>
    /// When called off the UI thread it posts itself with BeginInvoke and returns at once. The bar
    /// clamps percent to 0–100, but the text shows the raw number.
    /// </summary>
    private void SetStage(string title, string detail, int percent)
    {
        if (InvokeRequired)
        {
            BeginInvoke((Action<string, string, int>)SetStage, title, detail, percent);
            return;
        }

        statusTitle.Text = title;
        statusDetail.Text = detail;
        progressBar.Value = percent;
        progressText.Text = percent + "%";
    }

    private void UpdateDownloadProgress(DownloadProgress progress)
    {
        if (InvokeRequired)
        {
            BeginInvoke((Action<DownloadProgress>)UpdateDownloadProgress, progress);
            return;
        }

        // A zero or unknown total gives 0 instead of dividing by zero, and the result is capped at
        // 100.
        int filePercent = progress.Total <= 0
            ? 0
            : (int)Math.Min(100L, progress.Received * 100L / progress.Total);
        // Maps file progress onto the 8–74 band of the bar. For example, 50% gives 8 + 50*66/100 =
        // 41, 100% gives 74, and an unknown total stays at 8.
        int overall = Math.Max(8, Math.Min(74, 8 + (filePercent * 66 / 100)));
        progressBar.Value = overall;
        // The speed suffix appears only when the rate is positive.
        string speed = progress.BytesPerSecond > 0
            ? "  ·  " + LauncherEngine.FormatBytes((long)progress.BytesPerSecond) + "/s"
            : string.Empty;
        progressText.Text = filePercent + "%  ·  "
            + LauncherEngine.FormatBytes(progress.Received) + " / "
            + LauncherEngine.FormatBytes(progress.Total) + speed;
    }

    /// <summary>
    /// While a run is active, a click requests cancellation and disables the button until a handler
    /// re-enables it; otherwise the click closes the form.
    /// </summary>
    private void CancelOrClose()
    {
        if (operationActive && cancellation != null)
        {
            cancellation.Cancel();
            cancelButton.Enabled = false;
            return;
        }
        Close();
    }

    /// <summary>
    /// Closing during an unfinished run asks first, and No keeps the window open. Yes requests
    /// cancellation but still cancels this close, so the pause handler can show its message; a
    /// later close then passes because operationComplete is true.
    /// </summary>
    private void OnFormClosing(object sender, FormClosingEventArgs eventArgs)
    {
        if (!operationActive || operationComplete)
            return;

        var result = MessageBox.Show(
            "진행 중인 작업을 일시중지할까요?\r\n다음 실행에서 다운로드를 이어받을 수 있습니다.",
            ProductInfo.DisplayName,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (result != DialogResult.Yes)
        {
            eventArgs.Cancel = true;
            return;
        }

        if (cancellation != null)
            cancellation.Cancel();
        eventArgs.Cancel = true;
    }

    /// <summary>
    /// Copies the decoded image into a new Bitmap so it stays usable after the resource stream is
    /// disposed. A missing resource or any decoding error returns null.
    /// </summary>
    private static Image ReadHeroImage()
    {
        try
        {
            using (var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(ProductInfo.HeroResource))
            {
                if (stream == null)
                    return null;
                using (var image = Image.FromStream(stream))
                    return new Bitmap(image);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Falls back to the system message-box font family if creating the named font throws.
    /// </summary>
    private static Font NewFont(float size, FontStyle style)
    {
        try { return new Font("맑은 고딕", size, style, GraphicsUnit.Point); }
        catch { return new Font(SystemFonts.MessageBoxFont.FontFamily, size, style, GraphicsUnit.Point); }
    }
}

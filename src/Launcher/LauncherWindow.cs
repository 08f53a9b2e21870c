/*
 * Borderless, fixed-size WinForms window that keeps the launcher and the game client up to date
 * and then lets the player start the game. When the window is first shown (unless in preview
 * mode), Run asks SelfUpdate whether the launcher itself must be replaced. If it gets a helper
 * path back, it starts the helper and closes; otherwise UpdateEngine.Update brings the client up
 * to date and enables the play button. Progress reports only store the newest ProgressInfo in a
 * shared field, and a 100 ms UI timer copies that into the labels and bars. The working and
 * closing flags, together with one CancellationTokenSource, coordinate re-entry, the buttons and a
 * close request made during an update.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TelriZo.Launcher
{
    internal sealed class LauncherWindow : Form
    {
        private readonly Image characters;
        private readonly Image logo;
        private readonly UpdateEngine engine;
        /// <summary>
        /// Shared by every Run and cancelled only from FormClosing; it is never replaced, so after
        /// a cancel every later token is already cancelled.
        /// </summary>
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly Label status = new Label();
        private readonly Label details = new Label();
        private readonly Label notes = new Label();
        private readonly Label version = new Label();
        private readonly UpdateBar current = new UpdateBar();
        private readonly UpdateBar overall = new UpdateBar();
        private readonly GoldButton play = new GoldButton();
        private readonly GoldButton retry = new GoldButton();
        private readonly GoldButton repair = new GoldButton();
        /// <summary>
        /// True from the start of Run until its finally block; it blocks a second concurrent Run
        /// and makes FormClosing defer the close.
        /// </summary>
        private bool working;
        /// <summary>
        /// Set once a close has been requested during work, or planned after a self-update, so that
        /// the next Close is let through by FormClosing.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Client-relative point where the left button went down; the form has no title bar, so
        /// these mouse handlers are what move it.
        /// </summary>
        private Point dragPoint;
        /// <summary>
        /// Latest unread progress report: written by the Progress callback, then cleared by the
        /// timer tick or by Run's catch block.
        /// </summary>
        private ProgressInfo pending;
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private static readonly Color PanelColor = Color.FromArgb(248, 244, 233);
        private static readonly Color PanelText = Color.FromArgb(70, 51, 41);

        public LauncherWindow(bool preview)
        {
            characters = Assets.Picture("Characters.png");
            logo = Assets.Picture("Logo.png");
            Text = "Thiên Hạ Tranh Hùng — Launcher";
            ClientSize = new Size(1000, 620);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(32, 29, 32);
            // Pinning both limits to the current size keeps the hard-coded control bounds and the
            // OnPaint geometry valid.
            MinimumSize = MaximumSize = Size;
            Font = new Font("Segoe UI", 10F);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // One engine serves every run, the play button and ShowNews, so its Latest release
            // carries over between runs.
            engine = new UpdateEngine(AppDomain.CurrentDomain.BaseDirectory, Assets.Text("PublicKey.xml"), new WebTransport(), null);
            MouseDown += delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                {
                    dragPoint = e.Location;
                }
            };
            MouseMove += delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                {
                    // The window moves by the cursor's offset from the grab point. For example,
                    // grabbing at (100, 20) and moving to (130, 25) shifts the window 30 right and
                    // 5 down.
                    Location = new Point(Location.X + e.X - dragPoint.X, Location.Y + e.Y - dragPoint.Y);
                }
            };

            Button minimize = Small("−", 914, 156);
            minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
            Button close = Small("×", 952, 156);
            close.Click += delegate { Close(); };
            Button news = Tab("THÔNG BÁO", 415, 207, 182);
            news.Click += delegate { ShowNews(); };
            Button guide = Tab("HƯỚNG DẪN", 597, 207, 182);
            guide.Click += delegate
            {
                notes.Text = "1. Chờ launcher kiểm tra và tải bản PC mới.\n\n2. Khi hoàn tất, bấm VÀO GAME.\n\n3. Lần đầu, game sẽ tải thêm tài nguyên nặng. Các lần sau dùng dữ liệu đã lưu.\n\nNút KIỂM TRA dùng để kiểm tra và tải lại tệp client bị thiếu hoặc hỏng.";
            };
            Button links = Tab("LIÊN KẾT", 779, 207, 182);
            links.Click += delegate
            {
                notes.Text = "Liên kết Đăng ký, Fanpage và Cộng đồng sẽ được bổ sung sau.\n\nTHIÊN HẠ TRANH HÙNG\nClient Windows • Cửa sổ " + TelriZo.Desktop.WindowsGameWindowDefaults.Description;
            };

            notes.SetBounds(415, 252, 546, 168);
            notes.ForeColor = PanelText;
            notes.BackColor = PanelColor;
            notes.Font = new Font("Segoe UI", 11F);
            notes.Text = "Chào mừng đến với Thiên Hạ Tranh Hùng.\n\nLauncher tự kiểm tra và cập nhật bản PC trước khi mở game.\n\nGiữ nguyên giao diện game hiện tại, cửa sổ " + TelriZo.Desktop.WindowsGameWindowDefaults.Description + ".";
            Controls.Add(notes);
            status.SetBounds(415, 442, 546, 36);
            status.ForeColor = PanelText;
            status.BackColor = PanelColor;
            status.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            status.Text = "Đang chuẩn bị kiểm tra cập nhật…";
            Controls.Add(status);
            AddLabel("Gói hiện tại", 415, 486, 94);
            AddLabel("Toàn bộ", 415, 509, 94);
            current.SetBounds(513, 489, 448, 14);
            overall.SetBounds(513, 512, 448, 14);
            Controls.Add(current);
            Controls.Add(overall);
            details.SetBounds(415, 535, 546, 17);
            details.ForeColor = Color.FromArgb(112, 89, 64);
            details.BackColor = PanelColor;
            details.Font = new Font("Segoe UI", 8F);
            Controls.Add(details);

            repair.Text = "KIỂM TRA";
            repair.SetBounds(414, 567, 135, 36);
            repair.Click += async delegate { await Run(true); };
            Controls.Add(repair);
            retry.Text = "THỬ LẠI";
            retry.SetBounds(559, 567, 123, 36);
            retry.Click += async delegate { await Run(false); };
            Controls.Add(retry);
            play.Text = "VÀO GAME  ›";
            play.Primary = true;
            play.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
            play.SetBounds(700, 558, 270, 47);
            play.Enabled = false;
            play.Click += delegate
            {
                try
                {
                    engine.Launch();
                    WindowState = FormWindowState.Minimized;
                }
                catch (Exception exception)
                {
                    MessageBox.Show(this, exception.Message, "Vào game", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            Controls.Add(play);
            version.SetBounds(33, 564, 351, 40);
            version.ForeColor = Color.FromArgb(239, 218, 169);
            version.BackColor = Color.FromArgb(32, 29, 32);
            version.Font = new Font("Segoe UI", 9F);
            version.Text = "PHIÊN BẢN WINDOWS\nTự động cập nhật • " + TelriZo.Desktop.WindowsGameWindowDefaults.Description;
            Controls.Add(version);

            // A first close while working is cancelled, the token is signalled, and Run's finally
            // block calls Close again; with closing now set, that second close goes through.
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                if (working && !closing)
                {
                    e.Cancel = true;
                    closing = true;
                    cancel.Cancel();
                    status.Text = "Đang dừng an toàn. Vui lòng chờ…";
                }
            };
            // Repeated reports within one 100 ms tick overwrite pending, so only the last of them
            // is drawn.
            timer.Interval = 100;
            timer.Tick += delegate
            {
                if (pending != null)
                {
                    status.Text = pending.Message;
                    // Out-of-range percentages are clamped into the bar range, so a report of 104
                    // shows as 100 and -3 shows as 0.
                    current.Value = Math.Max(0, Math.Min(100, pending.Current));
                    overall.Value = Math.Max(0, Math.Min(100, pending.Overall));
                    details.Text = "Tiến trình tổng: " + overall.Value + "%";
                    pending = null;
                }
            };
            timer.Start();

            // Preview mode shows the finished state with play enabled and never attaches the Shown
            // handler, so no update runs.
            if (preview)
            {
                current.Value = overall.Value = 100;
                status.Text = "Cập nhật hoàn tất. Bấm Vào game để bắt đầu!";
                details.Text = "Bản PC mới nhất • Tài nguyên cập nhật riêng cho Windows";
                play.Enabled = true;
                return;
            }
            // Starting the update on Shown rather than in the constructor lets the window appear
            // before any progress is reported.
            Shown += async delegate { await Run(false); };
        }

        private void AddLabel(string text, int x, int y, int width)
        {
            Label label = new Label();
            label.Text = text;
            label.ForeColor = PanelText;
            label.BackColor = PanelColor;
            label.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            label.SetBounds(x, y, width, 20);
            Controls.Add(label);
        }

        private Button Small(string text, int x, int y)
        {
            Button button = new Button();
            button.Text = text;
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = Color.FromArgb(83, 29, 17);
            button.ForeColor = Color.FromArgb(255, 232, 184);
            button.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
            button.Cursor = Cursors.Hand;
            button.FlatAppearance.BorderColor = Color.FromArgb(164, 114, 64);
            button.SetBounds(x, y, 30, 30);
            Controls.Add(button);
            return button;
        }

        private Button Tab(string text, int x, int y, int width)
        {
            Button button = new Button();
            button.Text = text;
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = Color.FromArgb(217, 203, 174);
            button.ForeColor = Color.FromArgb(81, 44, 28);
            button.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            button.Cursor = Cursors.Hand;
            button.FlatAppearance.BorderColor = Color.FromArgb(164, 135, 91);
            button.SetBounds(x, y, width, 31);
            Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Leaves the current notes in place when the engine has no Latest release yet, for example
        /// before a successful update.
        /// </summary>
        private void ShowNews()
        {
            if (engine.Latest != null)
            {
                notes.Text = engine.Latest.Title + "\n\n" + engine.Latest.Notes;
            }
        }

        /// <summary>
        /// Runs the self-update check, then the client update; force is true only from the repair
        /// button. Any exception ends the run with an error status instead of propagating.
        /// </summary>
        private async Task Run(bool force)
        {
            // Clicks and the Shown event can arrive while a run is still in progress; those calls
            // return without doing anything.
            if (working)
            {
                return;
            }
            working = true;
            play.Enabled = retry.Enabled = repair.Enabled = false;
            // The callback only stores the report; all drawing is left to the timer tick.
            Progress<ProgressInfo> progress = new Progress<ProgressInfo>(delegate(ProgressInfo p) { pending = p; });
            try
            {
                // Built fresh for each run, with the same base directory and public key that the
                // engine uses.
                SelfUpdate self = new SelfUpdate(AppDomain.CurrentDomain.BaseDirectory, Assets.Text("PublicKey.xml"), new WebTransport(), null);
                string helper = await self.Prepare(LauncherVersion.Sequence, progress, cancel.Token);
                // A non-null helper path means the launcher is being replaced. closing is set
                // first so that FormClosing lets Close through instead of treating it as a cancel
                // request.
                if (helper != null)
                {
                    status.Text = "Đang nâng cấp Launcher và mở lại…";
                    self.StartHelper(helper);
                    closing = true;
                    working = false;
                    Close();
                    return;
                }
                // Play is enabled only after this completes without throwing; a failure leaves it
                // disabled until a later run succeeds.
                Release release = await engine.Update(force, progress, cancel.Token);
                ShowNews();
                version.Text = "PHIÊN BẢN WINDOWS · " + release.Version + "\nTự động cập nhật • " + TelriZo.Desktop.WindowsGameWindowDefaults.Description;
                play.Enabled = true;
                TelriZo.Desktop.WindowsDesktopShortcuts.EnsureAsync(AppDomain.CurrentDomain.BaseDirectory);
            }
            catch (Exception exception)
            {
                // Dropping pending stops a stale report from overwriting the error status on the
                // next tick.
                pending = null;
                // When closing is set, the failure comes from the user's close cancelling the
                // token, so a neutral message is shown and the exception text is hidden.
                status.Text = closing ? "Đã dừng cập nhật." : "Chưa cập nhật hoàn tất. Bấm Thử lại.";
                details.Text = closing ? "" : exception.Message;
                try
                {
                    // Appends an ISO 8601 UTC timestamp and the full exception. If the .launcher
                    // folder is missing or the write fails, the entry is silently skipped.
                    File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".launcher", "launcher.log"), DateTime.UtcNow.ToString("o") + " " + exception + Environment.NewLine);
                }
                catch { }
            }
            finally
            {
                // Retry and repair come back in every outcome, while play keeps whatever state the
                // try block left.
                working = false;
                retry.Enabled = repair.Enabled = true;
                // Completes a close that FormClosing deferred while the update was running.
                if (closing) Close();
            }
        }

        /// <summary>
        /// Paints back to front: gradient background, character art, an edge fade, logo, content
        /// panel, borders and divider. Child controls are drawn over this.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle, Color.FromArgb(36, 37, 49), Color.FromArgb(22, 20, 24), 30F))
            {
                g.FillRectangle(brush, ClientRectangle);
            }
            // Copies the source region of 480 by 560 pixels into 482 by 563, stretching it
            // slightly.
            g.DrawImage(characters, new Rectangle(0, 0, 482, 563), new Rectangle(0, 0, 480, 560), GraphicsUnit.Pixel);
            // A horizontal fade from transparent to the form's back colour over the art's right
            // edge blends it into the background.
            using (LinearGradientBrush fade = new LinearGradientBrush(new Rectangle(355, 0, 147, 562), Color.Transparent, Color.FromArgb(32, 29, 32), 0F))
            {
                g.FillRectangle(fade, 355, 0, 147, 562);
            }
            g.DrawImage(logo, new Rectangle(448, -55, 478, 319));
            using (SolidBrush panel = new SolidBrush(PanelColor))
            {
                // Panel behind the notes, status, bars and buttons; those labels use the same
                // PanelColor, so they blend into it.
                g.FillRectangle(panel, 397, 191, 582, 365);
            }
            using (Pen border = new Pen(Color.FromArgb(211, 182, 121), 2))
            {
                g.DrawRectangle(border, 397, 191, 582, 365);
                // Outer frame inset 6 pixels from each edge of the 1000 by 620 client area.
                g.DrawRectangle(border, 6, 6, 987, 607);
            }
            using (Pen divider = new Pen(Color.FromArgb(214, 198, 166)))
            {
                // Separates the notes area, which ends at y 420, from the status label, which
                // starts at y 442.
                g.DrawLine(divider, 415, 432, 961, 432);
            }
        }

        /// <summary>
        /// The timer, the token source and both images are owned by this form and released here;
        /// child controls are released by the base Form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
                cancel.Dispose();
                characters.Dispose();
                logo.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

/*
 * Status window and notification-area icon for the running service. The constructor builds the
 * controls and the tray menu. A one-second WinForms timer then calls RefreshUi, which polls
 * Database.GetStatusSnapshot, Scheduler.GetNextAlarm and AudioEngine.GetStatus and rewrites the
 * clock, status, next-alarm and playback labels on the UI thread. Closing the window by hand only
 * hides it; the process ends when the tray menu's confirmed exit sets _allowExit and calls
 * Application.Exit. A checkbox adds or removes a value under the current user's Run registry key
 * to control starting at logon.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TimbreEscolar
{
    public class StatusForm : Form
    {
        /// <summary>
        /// Windows launches the values under this key in HKEY_CURRENT_USER when that user logs on.
        /// </summary>
        private const string RunRegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string AppRegistryName = "ColeTimbre";

        private NotifyIcon _trayIcon;
        private Label _lblStatus;
        private Label _lblClock;
        private Label _lblUrls;
        private Label _lblNextAlarm;
        private Label _lblPlayback;
        private CheckBox _chkAutostart;
        private System.Windows.Forms.Timer _uiTimer;
        /// <summary>
        /// Set only by the confirmed tray exit. While it is false, a user close is turned into
        /// hiding the window to the tray.
        /// </summary>
        private bool _allowExit = false;
        private int _port;
        private string _wwwDir;
        /// <summary>
        /// Stays null when the icon cannot be read from the executable. The window and the tray
        /// icon then fall back to SystemIcons.Application.
        /// </summary>
        private Icon _appIcon = null;

        public StatusForm(int port, string wwwDir)
        {
            _port = port;
            _wwwDir = wwwDir;

            this.Text = "ColeTimbre - Sistema de Timbre Escolar";
            this.Size = new Size(480, 418);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(15, 23, 42); // slate-900
            this.ForeColor = Color.White;
            this.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);

            try
            {
                _appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
                _appIcon = null;
            }
            this.Icon = _appIcon ?? SystemIcons.Application;

            // The labels must exist before the timer and the first RefreshUi use them. _appIcon
            // must be set before BuildTrayIcon reads it.
            BuildUi();
            BuildTrayIcon();

            _uiTimer = new System.Windows.Forms.Timer();
            _uiTimer.Interval = 1000;
            _uiTimer.Tick += (s, e) => RefreshUi();
            _uiTimer.Start();
            // Called once directly so the labels show real values at once, instead of waiting for
            // the first one-second tick.
            RefreshUi();
        }

        private void BuildUi()
        {
            // Encabezado
            var headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 68,
                BackColor = Color.FromArgb(30, 41, 59), // slate-800
                Padding = new Padding(16, 12, 16, 12)
            };

            // The title and status labels start at x=16, or at 68 when the 44-pixel PNG sits at
            // x=16, which leaves an 8-pixel gap (16 + 44 + 8 = 68).
            int titleLeft = 16;

            // Intentar cargar el icono PNG como imagen en el encabezado
            try
            {
                string pngPath = string.IsNullOrEmpty(_wwwDir) ? null : Path.Combine(_wwwDir, "icon.png");
                // The PNG is optional. A missing www folder, a missing icon.png or an image that
                // fails to load all leave the header with text only.
                if (!string.IsNullOrEmpty(pngPath) && File.Exists(pngPath))
                {
                    var pic = new PictureBox
                    {
                        Image = Image.FromFile(pngPath),
                        SizeMode = PictureBoxSizeMode.Zoom,
                        Size = new Size(44, 44),
                        Location = new Point(16, 12),
                        BackColor = Color.Transparent
                    };
                    headerPanel.Controls.Add(pic);
                    titleLeft = 68;
                }
            }
            catch { }

            var lblTitle = new Label
            {
                Text = "ColeTimbre",
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                ForeColor = Color.FromArgb(56, 189, 248), // sky-400
                AutoSize = true,
                Location = new Point(titleLeft, 10)
            };

            // RefreshUi replaces this placeholder text and colour in the constructor, before the
            // form is first shown.
            _lblStatus = new Label
            {
                Text = "● SERVIDOR ACTIVO EN RED LOCAL",
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(74, 222, 128), // green-400
                AutoSize = true,
                Location = new Point(titleLeft + 2, 38)
            };

            _lblClock = new Label
            {
                Text = DateTime.Now.ToString("HH:mm:ss"),
                Font = new Font("Consolas", 15F, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(350, 20)
            };

            headerPanel.Controls.Add(lblTitle);
            headerPanel.Controls.Add(_lblStatus);
            headerPanel.Controls.Add(_lblClock);
            this.Controls.Add(headerPanel);

            // Etiqueta de direcciones
            var lblUrlsTitle = new Label
            {
                Text = "Direcciones de acceso desde cualquier PC / Móvil del centro:",
                ForeColor = Color.FromArgb(148, 163, 184),
                AutoSize = true,
                Location = new Point(20, 80)
            };
            this.Controls.Add(lblUrlsTitle);

            // Bloque de direcciones
            var ips = HttpServer.GetLocalLanIps();
            // Builds one line for localhost plus one line per LAN address, each ending in CRLF.
            // TrimEnd below removes the final line break.
            string urlsText = $"• Local:   http://localhost:{_port}\r\n";
            foreach (var ip in ips)
            {
                urlsText += $"• Red LAN: http://{ip}:{_port}\r\n";
            }

            _lblUrls = new Label
            {
                Text = urlsText.TrimEnd(),
                Font = new Font("Consolas", 10F, FontStyle.Bold),
                ForeColor = Color.FromArgb(226, 232, 240), // slate-200
                BackColor = Color.FromArgb(30, 41, 59),
                Padding = new Padding(10),
                Size = new Size(425, 68),
                Location = new Point(20, 102)
            };
            this.Controls.Add(_lblUrls);

            // Próximo timbre
            _lblNextAlarm = new Label
            {
                Text = "Próximo timbre: Calculando...",
                ForeColor = Color.FromArgb(250, 204, 21), // yellow-400
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                AutoSize = false,
                Size = new Size(425, 22),
                Location = new Point(20, 182)
            };
            this.Controls.Add(_lblNextAlarm);

            // Estado de reproducción
            _lblPlayback = new Label
            {
                Text = "Estado de audio: En espera (Silencio)",
                ForeColor = Color.FromArgb(148, 163, 184),
                AutoSize = false,
                Size = new Size(425, 22),
                Location = new Point(20, 206)
            };
            this.Controls.Add(_lblPlayback);

            // Opción de inicio con Windows
            _chkAutostart = new CheckBox
            {
                Text = "Iniciar ColeTimbre automáticamente al encender Windows",
                ForeColor = Color.FromArgb(203, 213, 225),
                AutoSize = true,
                Location = new Point(20, 240),
                Checked = IsAutostartEnabled()
            };
            // Checked is set in the initializer before this handler is attached. Showing the
            // current registry state therefore does not write it back; only later toggles call
            // SetAutostart.
            _chkAutostart.CheckedChanged += (s, e) => SetAutostart(_chkAutostart.Checked);
            this.Controls.Add(_chkAutostart);

            // Botones
            var btnOpenWeb = new Button
            {
                Text = "🌐 Abrir Panel Web ColeTimbre",
                BackColor = Color.FromArgb(14, 165, 233), // sky-500
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Size = new Size(260, 40),
                Location = new Point(20, 277),
                Cursor = Cursors.Hand
            };
            btnOpenWeb.FlatAppearance.BorderSize = 0;
            btnOpenWeb.Click += (s, e) => OpenBrowser();
            this.Controls.Add(btnOpenWeb);

            var btnMinimize = new Button
            {
                Text = "Ocultar en Bandeja",
                BackColor = Color.FromArgb(51, 65, 85), // slate-700
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(155, 40),
                Location = new Point(290, 277),
                Cursor = Cursors.Hand
            };
            btnMinimize.FlatAppearance.BorderSize = 0;
            btnMinimize.Click += (s, e) => HideToTray();
            this.Controls.Add(btnMinimize);

            // Nota al pie
            var lblNote = new Label
            {
                Text = "Nota: Al cerrar esta ventana, ColeTimbre seguirá activo en la bandeja del reloj.",
                Font = new Font("Segoe UI", 8F, FontStyle.Italic),
                ForeColor = Color.FromArgb(100, 116, 139),
                AutoSize = true,
                Location = new Point(20, 328)
            };
            this.Controls.Add(lblNote);

            // Autor
            var lblAuthor = new LinkLabel
            {
                Text = "© 2026 NorteSonidoSoft — nortesonido.example",
                Font = new Font("Segoe UI", 8.5F, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184),
                LinkColor = Color.FromArgb(56, 189, 248),
                ActiveLinkColor = Color.FromArgb(125, 211, 252),
                VisitedLinkColor = Color.FromArgb(56, 189, 248),
                AutoSize = true,
                Location = new Point(20, 350)
            };
            // Makes two character ranges of the label text into links (start 7, length 15 and
            // start 25, length 19). The click handler ignores which one was clicked and opens the
            // same address.
            lblAuthor.Links.Add(7, 15, "https://nortesonido.example");
            lblAuthor.Links.Add(25, 19, "https://nortesonido.example");
            lblAuthor.LinkClicked += (s, e) =>
            {
                try
                {
                    // UseShellExecute hands the address to the shell so that the default browser
                    // opens it. Any failure is ignored.
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo("https://nortesonido.example") { UseShellExecute = true });
                }
                catch { }
            };
            this.Controls.Add(lblAuthor);
        }

        private void BuildTrayIcon()
        {
            var trayMenu = new ContextMenuStrip();
            var itemOpen = new ToolStripMenuItem("Abrir Panel Web ColeTimbre");
            itemOpen.Font = new Font(itemOpen.Font, FontStyle.Bold);
            itemOpen.Click += (s, e) => OpenBrowser();

            var itemShow = new ToolStripMenuItem("Mostrar Estado del Servidor");
            itemShow.Click += (s, e) => ShowFromTray();

            var itemStop = new ToolStripMenuItem("Silenciar Reproducción Actual");
            // Calls only AudioEngine.Stop, leaving the scheduler and the HTTP server running.
            itemStop.Click += (s, e) => AudioEngine.Stop();

            var itemClose = new ToolStripMenuItem("Detener ColeTimbre y Salir");
            itemClose.Click += (s, e) =>
            {
                var result = MessageBox.Show(
                    "¿Seguro que desea cerrar completamente el servidor ColeTimbre?\nLos timbres programados no sonarán mientras esté cerrado.",
                    "Confirmar salida de ColeTimbre",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (result == DialogResult.Yes)
                {
                    // _allowExit must be set before Application.Exit closes the form and runs
                    // OnFormClosing. Hiding the icon first keeps it from staying in the
                    // notification area after exit.
                    _allowExit = true;
                    _trayIcon.Visible = false;
                    Application.Exit();
                }
            };

            trayMenu.Items.Add(itemOpen);
            trayMenu.Items.Add(itemShow);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(itemStop);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(itemClose);

            _trayIcon = new NotifyIcon
            {
                Icon = _appIcon ?? SystemIcons.Application,
                Text = "ColeTimbre - Sistema de Timbre Escolar",
                ContextMenuStrip = trayMenu,
                Visible = true
            };

            // Double-clicking the tray icon restores the window, the same as the "Mostrar Estado"
            // menu item.
            _trayIcon.DoubleClick += (s, e) => ShowFromTray();
        }

        private void RefreshUi()
        {
            var now = DateTime.Now;
            _lblClock.Text = now.ToString("HH:mm:ss");

            bool enabled;
            string activeProfileId;
            string activeName;
            bool isHoliday;
            string holidayName;
            List<Alarm> alarms;

            // One call fills all six values. The alarms list is what gets passed to
            // Scheduler.GetNextAlarm below.
            Database.GetStatusSnapshot(out enabled, out activeProfileId, out activeName, out isHoliday, out holidayName, out alarms);

            // Estado del Sistema
            if (!enabled)
            {
                // Order of precedence: a manual pause wins over a holiday, and a holiday wins over
                // the normal active display.
                _lblStatus.Text = "⏸ SISTEMA PAUSADO MANUALMENTE";
                _lblStatus.ForeColor = Color.FromArgb(248, 113, 113); // red-400
            }
            else if (isHoliday)
            {
                _lblStatus.Text = "🌴 DÍA FESTIVO (" + holidayName + ")";
                _lblStatus.ForeColor = Color.FromArgb(250, 204, 21); // yellow-400
            }
            else
            {
                _lblStatus.Text = "● ACTIVO — Perfil: " + activeName;
                _lblStatus.ForeColor = Color.FromArgb(74, 222, 128); // green-400
            }

            // Próximo Timbre
            NextAlarmInfo next = (!enabled || isHoliday) ? null : Scheduler.GetNextAlarm(now, alarms);
            if (next != null)
            {
                _lblNextAlarm.Text = string.Format("Próximo timbre: {0} a las {1}", next.name, next.time);
            }
            else
            {
                _lblNextAlarm.Text = "Próximo timbre: Sin timbres activos pendientes";
            }

            // Reproducción
            var playback = AudioEngine.GetStatus();
            if (playback.isPlaying)
            {
                _lblPlayback.Text = string.Format("🔊 SONANDO: {0} ({1} - {2}s)", playback.currentAlarmName, playback.currentTrackName, playback.elapsedSeconds);
                _lblPlayback.ForeColor = Color.FromArgb(56, 189, 248);
            }
            else
            {
                _lblPlayback.Text = "Estado de audio: En espera (Silencio)";
                _lblPlayback.ForeColor = Color.FromArgb(148, 163, 184);
            }
        }

        private void OpenBrowser()
        {
            try
            {
                // Always opens the localhost address, never a LAN one. A bare URL passed to
                // Process.Start leaves the choice of browser to the shell, and errors are ignored.
                string url = "http://localhost:" + _port;
                System.Diagnostics.Process.Start(url);
            }
            catch { }
        }

        private void HideToTray()
        {
            this.Hide();
            // The tray icon stays visible while the window is hidden, and it is the way to bring
            // the window back.
            _trayIcon.ShowBalloonTip(2000, "ColeTimbre Activo", "El sistema de timbre escolar sigue funcionando en segundo plano.", ToolTipIcon.Info);
        }

        private void ShowFromTray()
        {
            this.Show();
            // Restores the window state in case the window was minimized rather than hidden, then
            // brings it to the front.
            this.WindowState = FormWindowState.Normal;
            this.Activate();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close without _allowExit is cancelled. Application.Exit, a Windows
            // shutdown and any other close reason pass through; these hide the tray icon before
            // the base class closes the form.
            if (!_allowExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideToTray();
            }
            else
            {
                _trayIcon.Visible = false;
                base.OnFormClosing(e);
            }
        }

        private static bool IsAutostartEnabled()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunRegistryKey, false))
                {
                    // A missing Run key or any registry error counts as disabled. Any value under
                    // the name counts as enabled, whatever path it holds.
                    if (key == null) return false;
                    object val = key.GetValue(AppRegistryName);
                    return (val != null);
                }
            }
            catch
            {
                return false;
            }
        }

        private static void SetAutostart(bool enable)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunRegistryKey, true))
                {
                    if (key == null) return;
                    if (enable)
                    {
                        string exePath = Application.ExecutablePath;
                        // The path is wrapped in quote characters so that a folder name with
                        // spaces still runs as a single command.
                        key.SetValue(AppRegistryName, string.Format("\"{0}\"", exePath));
                    }
                    else
                    {
                        // Passing false makes deleting a value that doesn't exist do nothing
                        // instead of throwing. Errors are swallowed, so the checkbox can end up
                        // out of step with the registry.
                        key.DeleteValue(AppRegistryName, false);
                    }
                }
            }
            catch { }
        }
    }
}

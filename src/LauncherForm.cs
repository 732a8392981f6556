/*
 * Builds a fixed-size Windows Forms launcher that collects a game folder and graphics options,
 * checks the folder, and starts one of two runtime executables with command-line flags built from
 * those options. The folder can be picked directly or produced by running an external ISO
 * extractor into the install's game folder, and the same validation then decides whether it is
 * usable. The preset combo and the individual option controls share the applyingPreset flag, so
 * applying a preset or loading settings doesn't flip the preset to the custom entry. Settings are
 * read from a per-user ini file during construction and written back on close, after a successful
 * import and before launch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BurstLimitLauncher
{
    /// <summary>
    /// A single form that owns every control; options are read directly from control state when
    /// launching or saving, with no separate settings object.
    /// </summary>
    internal sealed class LauncherForm : Form
    {
        /// <summary>
        /// The folder text is the only record of the game location and is trimmed wherever it is
        /// read.
        /// </summary>
        private readonly TextBox gamePath = new TextBox();
        /// <summary>
        /// Indices 0 to 3 are real presets applied by ApplyPreset; index 4 only marks hand-edited
        /// options and is never applied.
        /// </summary>
        private readonly ComboBox preset = new ComboBox();
        /// <summary>
        /// Index 0 selects the 60 FPS executable at launch; any other index selects the 30 FPS one.
        /// </summary>
        private readonly ComboBox fps = new ComboBox();
        private readonly ComboBox resolution = new ComboBox();
        /// <summary>
        /// Index i stands for a scale of i + 1, so index 1 is 2x; values above 2x ask for
        /// confirmation before launch.
        /// </summary>
        private readonly ComboBox scale = new ComboBox();
        /// <summary>
        /// The index maps by position onto the aa array in LaunchGame, so the item order here must
        /// match that array.
        /// </summary>
        private readonly ComboBox antiAliasing = new ComboBox();
        private readonly CheckBox vsync = new CheckBox();
        private readonly CheckBox fullscreen = new CheckBox();
        private readonly CheckBox dither = new CheckBox();
        private readonly Label status = new Label();
        private readonly ProgressBar importProgress = new ProgressBar();
        private readonly Button play = new Button();
        /// <summary>
        /// Lives under local application data; the constructor creates its folder so SaveSettings
        /// can write without checking.
        /// </summary>
        private readonly string settingsPath;
        /// <summary>
        /// Set while code rather than the user changes option controls, so ManualChange and the
        /// preset handler ignore those changes.
        /// </summary>
        private bool applyingPreset;

        public LauncherForm(bool directPlay)
        {
            Text = "Dragon Ball Z: Burst Limit — PC Port Beta 1";
            ClientSize = new Size(1060, 620);
            // With automatic scaling off, the hard-coded pixel bounds below are used exactly as
            // written.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(15, 16, 23);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 10F);

            // CreateDirectory does nothing if the folder already exists, so this is safe on every
            // start.
            string userFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BurstLimitPort");
            Directory.CreateDirectory(userFolder);
            settingsPath = Path.Combine(userFolder, "launcher.ini");

            Panel banner = new Panel();
            banner.SetBounds(0, 0, 760, 96);
            banner.BackColor = Color.FromArgb(25, 26, 37);
            Controls.Add(banner);
            Label title = MakeLabel("DRAGON BALL Z: BURST LIMIT", 28, 17, 690, 38, 22, true);
            title.ForeColor = Color.FromArgb(255, 188, 25);
            banner.Controls.Add(title);
            banner.Controls.Add(MakeLabel("PC Recompilation Port  •  Public Beta 1", 31, 57, 500, 24, 10, false));

            Controls.Add(MakeLabel("ARQUIVOS DO JOGO", 28, 112, 250, 22, 9, true));
            gamePath.SetBounds(28, 140, 516, 29);
            StyleTextBox(gamePath);
            Controls.Add(gamePath);
            Button browse = MakeButton("Pasta...", 554, 138, 84, 33);
            browse.Click += delegate { BrowseGame(); };
            Controls.Add(browse);
            Button importIso = MakeButton("Importar ISO", 646, 138, 88, 33);
            // Awaiting the import keeps the window responsive while the extractor runs on a worker
            // thread.
            importIso.Click += async delegate { await ImportIsoAsync(); };
            Controls.Add(importIso);

            // Hidden until an import starts; SetImportState shows it and switches it to marquee
            // style.
            importProgress.SetBounds(28, 177, 706, 7);
            importProgress.Style = ProgressBarStyle.Continuous;
            importProgress.Visible = false;
            Controls.Add(importProgress);

            Controls.Add(MakeLabel("PERFIL GRÁFICO", 28, 201, 250, 22, 9, true));
            SetupCombo(preset, 28, 228, 218, new string[] { "Desempenho", "Equilibrado", "Alta qualidade", "Ultra", "Personalizado" }, 1);
            // Choosing the custom entry (index 4) leaves the controls untouched, and while the
            // flag is set, LoadSettings can restore a stored preset index without its values being
            // overwritten.
            preset.SelectedIndexChanged += delegate { if (!applyingPreset && preset.SelectedIndex < 4) { ApplyPreset(preset.SelectedIndex); } };
            Controls.Add(MakeLabel("Modo", 269, 201, 120, 22, 9, true));
            SetupCombo(fps, 269, 228, 218, new string[] { "60 FPS nativos", "30 FPS compatibilidade" }, 0);
            Controls.Add(MakeLabel("Resolução da janela", 510, 201, 200, 22, 9, true));
            SetupCombo(resolution, 510, 228, 224, new string[] { "1280x720", "1920x1080", "2560x1440", "3840x2160" }, 1);
            Controls.Add(MakeLabel("Escala interna", 28, 282, 160, 22, 9, true));
            // Fills "1x" through "16x"; the list position is what is stored and sent, plus one.
            string[] scales = new string[16];
            for (int i = 0; i < scales.Length; i++) { scales[i] = (i + 1) + "x"; }
            SetupCombo(scale, 28, 309, 218, scales, 0);
            Controls.Add(MakeLabel("Anti-aliasing", 269, 282, 160, 22, 9, true));
            SetupCombo(antiAliasing, 269, 309, 218, new string[] { "Desligado", "FXAA", "FXAA extremo" }, 0);
            Controls.Add(MakeLabel("Apresentação", 510, 282, 160, 22, 9, true));
            // A local, disabled combo with one choice; the launch always passes bilinear
            // regardless of this control.
            ComboBox presentation = new ComboBox();
            SetupCombo(presentation, 510, 309, 224, new string[] { "Bilinear" }, 0);
            presentation.Enabled = false;

            vsync.Text = "VSync";
            vsync.Checked = true;
            vsync.SetBounds(28, 365, 115, 28);
            Controls.Add(vsync);
            fullscreen.Text = "Tela cheia";
            fullscreen.Checked = true;
            fullscreen.SetBounds(166, 365, 125, 28);
            Controls.Add(fullscreen);
            dither.Text = "Dithering";
            dither.Checked = false;
            dither.SetBounds(314, 365, 125, 28);
            Controls.Add(dither);
            Label note = MakeLabel("CAS e FSR indisponíveis: o runtime instalado não inclui FidelityFX.", 28, 410, 706, 26, 9, false);
            note.ForeColor = Color.FromArgb(164, 168, 183);
            Controls.Add(note);

            Button logs = MakeButton("Abrir logs", 510, 360, 108, 36);
            logs.Click += delegate { OpenLogs(); };
            Controls.Add(logs);
            Button credits = MakeButton("Créditos", 626, 360, 108, 36);
            credits.Click += delegate { ShowCredits(); };
            Controls.Add(credits);

            status.SetBounds(28, 450, 706, 48);
            status.ForeColor = Color.FromArgb(190, 195, 210);
            status.Text = "Selecione uma pasta extraída ou importe sua própria ISO.";
            Controls.Add(status);

            play.Text = "JOGAR";
            play.SetBounds(28, 520, 706, 58);
            play.FlatStyle = FlatStyle.Flat;
            play.FlatAppearance.BorderSize = 0;
            play.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
            play.BackColor = Color.FromArgb(229, 83, 20);
            play.ForeColor = Color.White;
            play.Click += delegate { LaunchGame(); };
            Controls.Add(play);

            // Form content moves to the right pane; the artwork fills the left pane.
            foreach (Control control in Controls)
            {
                // Every control added so far, including the banner with its children, shifts right
                // by 300 pixels. For example, the play button spans 28 to 734 and ends up at 328
                // to 1034, inside the 1060-pixel client width.
                control.Left += 300;
            }

            PictureBox art = new PictureBox();
            art.SetBounds(0, 0, 300, 620);
            art.SizeMode = PictureBoxSizeMode.Zoom;
            art.BackColor = Color.Black;
            string artPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "anime-banner-portrait.png");
            if (File.Exists(artPath))
            {
                // A failed image load is ignored and the picture box stays black.
                try { art.Image = Image.FromFile(artPath); } catch { }
            }
            Controls.Add(art);
            // The highest child index is the back of the z-order, so the artwork is drawn beneath
            // anything that overlaps it.
            Controls.SetChildIndex(art, Controls.Count - 1);

            // These handlers are attached only after the default selections above are made, so
            // building the form doesn't switch the preset to custom.
            fps.SelectedIndexChanged += ManualChange;
            resolution.SelectedIndexChanged += ManualChange;
            scale.SelectedIndexChanged += ManualChange;
            antiAliasing.SelectedIndexChanged += ManualChange;
            vsync.CheckedChanged += ManualChange;
            fullscreen.CheckedChanged += ManualChange;
            dither.CheckedChanged += ManualChange;
            // Settings load after every control and handler exists, so stored indices land on
            // populated combos.
            LoadSettings();
            FormClosing += delegate { SaveSettings(); };
            if (directPlay)
            {
                // Queued after the first show so the launch runs from the message loop. The form
                // then closes whether or not the launch succeeded, after any warning box is
                // dismissed.
                Shown += delegate { BeginInvoke(new Action(delegate { LaunchGame(); Close(); })); };
            }
        }

        /// <summary>
        /// Any user change to a single option moves the preset to the custom entry; the index check
        /// skips the case where the preset combo has no selection yet.
        /// </summary>
        private void ManualChange(object sender, EventArgs e)
        {
            if (!applyingPreset && preset.SelectedIndex >= 0) { preset.SelectedIndex = 4; }
        }

        /// <summary>
        /// Each preset sets every option control under the guard. For example, index 3 gives 60
        /// FPS, 3840x2160, 2x scale, extreme FXAA, dithering and VSync; an index outside 0 to 3
        /// changes only fullscreen.
        /// </summary>
        private void ApplyPreset(int index)
        {
            applyingPreset = true;
            if (index == 0) { fps.SelectedIndex = 0; resolution.SelectedIndex = 0; scale.SelectedIndex = 0; antiAliasing.SelectedIndex = 0; dither.Checked = false; vsync.Checked = true; }
            else if (index == 1) { fps.SelectedIndex = 0; resolution.SelectedIndex = 1; scale.SelectedIndex = 0; antiAliasing.SelectedIndex = 1; dither.Checked = true; vsync.Checked = true; }
            else if (index == 2) { fps.SelectedIndex = 0; resolution.SelectedIndex = 1; scale.SelectedIndex = 1; antiAliasing.SelectedIndex = 0; dither.Checked = true; vsync.Checked = true; }
            else if (index == 3) { fps.SelectedIndex = 0; resolution.SelectedIndex = 3; scale.SelectedIndex = 1; antiAliasing.SelectedIndex = 2; dither.Checked = true; vsync.Checked = true; }
            // Fullscreen is turned on by every preset, including an unmatched index.
            fullscreen.Checked = true;
            applyingPreset = false;
        }

        /// <summary>
        /// Creates a Segoe UI label at absolute pixel bounds; the caller adds it to a container.
        /// </summary>
        private Label MakeLabel(string text, int x, int y, int w, int h, float size, bool bold)
        {
            Label label = new Label();
            label.Text = text;
            label.SetBounds(x, y, w, h);
            label.Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
            return label;
        }

        /// <summary>
        /// Creates a flat dark button at absolute bounds; the caller adds it and wires its Click.
        /// </summary>
        private Button MakeButton(string text, int x, int y, int w, int h)
        {
            Button button = new Button();
            button.Text = text;
            button.SetBounds(x, y, w, h);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Color.FromArgb(78, 80, 96);
            button.BackColor = Color.FromArgb(42, 44, 57);
            button.ForeColor = Color.White;
            return button;
        }

        private void StyleTextBox(TextBox box)
        {
            box.BackColor = Color.FromArgb(35, 37, 49);
            box.ForeColor = Color.White;
            box.BorderStyle = BorderStyle.FixedSingle;
        }

        /// <summary>
        /// Also adds the combo to the form, so callers don't add it again. The drop-down list style
        /// allows only listed items, so SelectedIndex always refers to a real entry once set.
        /// </summary>
        private void SetupCombo(ComboBox box, int x, int y, int w, string[] values, int selected)
        {
            box.SetBounds(x, y, w, 30);
            box.DropDownStyle = ComboBoxStyle.DropDownList;
            box.BackColor = Color.FromArgb(35, 37, 49);
            box.ForeColor = Color.White;
            box.Items.AddRange(values);
            box.SelectedIndex = selected;
            Controls.Add(box);
        }

        /// <summary>
        /// Opens the dialog at the current folder and, on confirmation, only reports the validation
        /// result; launching still validates again.
        /// </summary>
        private void BrowseGame()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Selecione a pasta que contém default.xex e LONG2DATA";
                dialog.SelectedPath = gamePath.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    gamePath.Text = dialog.SelectedPath;
                    string problem;
                    status.Text = ValidateGamePath(out problem) ? "Jogo validado e pronto para iniciar." : problem;
                }
            }
        }

        /// <summary>
        /// The import is refused before any work if the extractor is missing, the dialog is
        /// cancelled or the target folder already has entries. Otherwise the extractor runs off the
        /// UI thread and the result is judged by validating the extracted folder.
        /// </summary>
        private async Task ImportIsoAsync()
        {
            // The extractor is looked up in the .tools folder beside the launcher.
            string extractor = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".tools", "extract-xiso.exe");
            if (!File.Exists(extractor))
            {
                MessageBox.Show(this, "O componente extract-xiso não foi encontrado na instalação.\n\nExecute prepare-extractor.cmd antes de criar o instalador.", "Importador indisponível", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            string iso;
            using (OpenFileDialog open = new OpenFileDialog())
            {
                open.Title = "Selecione sua ISO de Dragon Ball Z: Burst Limit";
                open.Filter = "Imagem de disco Xbox 360 (*.iso)|*.iso|Todos os arquivos (*.*)|*.*";
                if (open.ShowDialog(this) != DialogResult.OK) { return; }
                iso = open.FileName;
            }
            string destination = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game");
            // The destination is fixed inside the install folder, and a non-empty one stops the
            // import so a second ISO never extracts over existing files.
            if (Directory.Exists(destination) && Directory.GetFileSystemEntries(destination).Length > 0)
            {
                MessageBox.Show(this, "A pasta game da instalação já contém arquivos.\n\nUse o jogo existente ou remova essa pasta antes de importar outra ISO:\n" + destination, "Importar ISO", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Directory.CreateDirectory(destination);
            SetImportState(true, "Extraindo a ISO. Isso pode levar alguns minutos...");
            try
            {
                // The worker thread blocks on WaitForExit and returns the exit code to the
                // awaiting UI code.
                int exitCode = await Task.Run(delegate
                {
                    ProcessStartInfo start = new ProcessStartInfo();
                    start.FileName = extractor;
                    // Both paths are wrapped in quotes so spaces in folder names stay within one
                    // argument.
                    start.Arguments = "-x -d \"" + destination + "\" \"" + iso + "\"";
                    start.WorkingDirectory = Path.GetDirectoryName(extractor);
                    start.UseShellExecute = false;
                    start.CreateNoWindow = true;
                    using (Process process = Process.Start(start))
                    {
                        process.WaitForExit();
                        return process.ExitCode;
                    }
                });
                // The ISO may extract into a subfolder, so the folder holding default.xex is used;
                // success is judged by validation, and the exit code only appears in the failure
                // text.
                gamePath.Text = FindGameRoot(destination) ?? destination;
                string problem;
                if (ValidateGamePath(out problem))
                {
                    string systemUpdate = Path.Combine(gamePath.Text, "$SystemUpdate");
                    // The $SystemUpdate folder is removed from the validated game root, and any
                    // failure to delete it is ignored.
                    try { if (Directory.Exists(systemUpdate)) { Directory.Delete(systemUpdate, true); } } catch { }
                    status.Text = "ISO importada e jogo validado com sucesso.";
                    SaveSettings();
                    MessageBox.Show(this, "Importação concluída. O jogo está pronto para iniciar.", "Importar ISO", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    status.Text = problem + " (código do extrator: " + exitCode + ")";
                    MessageBox.Show(this, status.Text, "Falha na importação", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception exception)
            {
                status.Text = "Falha ao importar a ISO.";
                MessageBox.Show(this, exception.Message, "Falha na importação", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Passing status.Text keeps the message set by whichever branch ran while
                // re-enabling play and hiding the progress bar.
                SetImportState(false, status.Text);
            }
        }

        /// <summary>
        /// Disables play during an import so a launch can't start against a half-extracted folder.
        /// </summary>
        private void SetImportState(bool active, string message)
        {
            importProgress.Visible = active;
            importProgress.Style = active ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            play.Enabled = !active;
            status.Text = message;
        }

        /// <summary>
        /// Returns the root itself if it holds default.xex; otherwise returns the folder of the
        /// first match from a recursive search. It returns null when there is no match or the
        /// search throws.
        /// </summary>
        private string FindGameRoot(string root)
        {
            if (File.Exists(Path.Combine(root, "default.xex"))) { return root; }
            try
            {
                foreach (string file in Directory.GetFiles(root, "default.xex", SearchOption.AllDirectories))
                {
                    return Path.GetDirectoryName(file);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Checks run in order and the first failure becomes the message; on success the problem
        /// text is empty.
        /// </summary>
        private bool ValidateGamePath(out string problem)
        {
            string folder = gamePath.Text.Trim();
            if (!Directory.Exists(folder)) { problem = "A pasta selecionada não existe."; return false; }
            if (!File.Exists(Path.Combine(folder, "default.xex"))) { problem = "default.xex não foi encontrado nessa pasta."; return false; }
            FileInfo executable = new FileInfo(Path.Combine(folder, "default.xex"));
            // The executable's byte length must equal this exact value, or the folder is rejected.
            if (executable.Length != 7983104L) { problem = "O default.xex não corresponde à versão USA testada (Title ID 424107DC)."; return false; }
            if (!Directory.Exists(Path.Combine(folder, "LONG2DATA"))) { problem = "A pasta LONG2DATA não foi encontrada."; return false; }
            problem = "";
            return true;
        }

        private void LaunchGame()
        {
            string problem;
            if (!ValidateGamePath(out problem))
            {
                MessageBox.Show(this, problem, "Arquivos do jogo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A scale index of 2 gives a value of 3, which triggers the confirmation; declining
            // cancels the launch.
            int scaleValue = scale.SelectedIndex + 1;
            if (scaleValue > 2)
            {
                DialogResult confirm = MessageBox.Show(this, "Escalas acima de 2x consomem muita GPU e memória. Deseja continuar?", "Escala experimental", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (confirm != DialogResult.Yes) { return; }
            }
            string runtime = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".runtime");
            // The runtime executables are expected in the .runtime folder beside the launcher,
            // which also becomes the working directory.
            string executableName = fps.SelectedIndex == 0 ? "burstlimit-60fps.exe" : "burstlimit-30fps.exe";
            string executable = Path.Combine(runtime, executableName);
            if (!File.Exists(executable))
            {
                MessageBox.Show(this, "Executável não encontrado:\n" + executable, "Instalação incompleta", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Position must match the antiAliasing items: Desligado, FXAA, FXAA extremo.
            string[] aa = { "none", "fxaa", "fxaa_extreme" };
            // Resolution is passed as its label, for example "1920x1080". Booleans are lowercased,
            // so True becomes "true". Trailing backslashes of the game folder are doubled so that
            // they don't escape its closing quote.
            string arguments = "--game_data_root=\"" + Regex.Replace(gamePath.Text.Trim(), @"\\+$", "$0$0") + "\"" +
                               " --gpu_plugin=xenos" +
                               " --gpu_allow_invalid_fetch_constants=true" +
                               " --resolution=" + resolution.SelectedItem.ToString() +
                               " --resolution_scale=" + scaleValue.ToString() +
                               " --swap_post_effect=" + aa[antiAliasing.SelectedIndex] +
                               " --present_effect=bilinear" +
                               " --present_dither=" + dither.Checked.ToString().ToLowerInvariant() +
                               " --fullscreen=" + fullscreen.Checked.ToString().ToLowerInvariant() +
                               " --vsync=" + vsync.Checked.ToString().ToLowerInvariant();
            // Settings are saved before the process starts. The form closes only once
            // Process.Start returns, and if it throws, the error is shown and the launcher stays
            // open.
            try
            {
                SaveSettings();
                ProcessStartInfo start = new ProcessStartInfo(executable, arguments);
                start.WorkingDirectory = runtime;
                start.UseShellExecute = false;
                Process.Start(start);
                Close();
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "Erro ao iniciar", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OpenLogs()
        {
            // Creating the logs folder first lets Explorer open it even before the game has
            // written any logs.
            string logs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".runtime", "logs");
            Directory.CreateDirectory(logs);
            Process.Start("explorer.exe", "\"" + logs + "\"");
        }

        private void ShowCredits()
        {
            MessageBox.Show(this, "DRAGON BALL Z: BURST LIMIT — PC RECOMPILATION PORT\n\n" +
                "ReXGlue e componentes derivados do Xenia: respectivos autores.\n" +
                "Patch original de 60 FPS: Nightowl, Pixelfox, Tanuki-kun e Rover42.\n" +
                "extract-xiso: XboxDev; licença incluída na instalação.\n\n" +
                "Projeto comunitário não oficial. Nenhum arquivo do jogo é distribuído.\n" +
                "Dragon Ball Z e marcas relacionadas pertencem aos seus proprietários.",
                "Sobre e créditos", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Each line is split at its first '=', so values may contain '='. Lines without '=' or
        /// with an empty key are skipped, and unknown keys are ignored. A read error stops parsing
        /// and keeps any values already applied. With no file, the balanced preset (index 1) is
        /// applied.
        /// </summary>
        private void LoadSettings()
        {
            applyingPreset = true;
            if (File.Exists(settingsPath))
            {
                try
                {
                    foreach (string line in File.ReadAllLines(settingsPath, Encoding.UTF8))
                    {
                        int separator = line.IndexOf('=');
                        if (separator <= 0) { continue; }
                        string key = line.Substring(0, separator);
                        string value = line.Substring(separator + 1);
                        // Booleans are true only for the exact text "True", which is how
                        // SaveSettings writes them; any other value unchecks the box.
                        if (key == "game_path") { gamePath.Text = value; }
                        else if (key == "preset") { SetIndex(preset, value); }
                        else if (key == "fps") { SetIndex(fps, value); }
                        else if (key == "resolution") { SetIndex(resolution, value); }
                        else if (key == "scale") { SetIndex(scale, value); }
                        else if (key == "aa") { SetIndex(antiAliasing, value); }
                        else if (key == "vsync") { vsync.Checked = value == "True"; }
                        else if (key == "fullscreen") { fullscreen.Checked = value == "True"; }
                        else if (key == "dither") { dither.Checked = value == "True"; }
                    }
                }
                catch { }
            }
            else { ApplyPreset(1); }
            // Cleared here as well because the file branch never calls ApplyPreset, which would
            // otherwise reset the flag.
            applyingPreset = false;
        }

        /// <summary>
        /// Non-numeric or out-of-range text leaves the current selection as it is, so a damaged
        /// entry falls back to the default.
        /// </summary>
        private void SetIndex(ComboBox box, string value)
        {
            int index;
            if (int.TryParse(value, out index) && index >= 0 && index < box.Items.Count) { box.SelectedIndex = index; }
        }

        /// <summary>
        /// Writes combo indices rather than labels and booleans as "True" or "False", replacing the
        /// whole file; write errors are ignored so closing never fails.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                File.WriteAllLines(settingsPath, new string[]
                {
                    "game_path=" + gamePath.Text.Trim(), "preset=" + preset.SelectedIndex, "fps=" + fps.SelectedIndex, "resolution=" + resolution.SelectedIndex,
                    "scale=" + scale.SelectedIndex, "aa=" + antiAliasing.SelectedIndex, "vsync=" + vsync.Checked, "fullscreen=" + fullscreen.Checked, "dither=" + dither.Checked
                }, Encoding.UTF8);
            }
            catch { }
        }
    }
}

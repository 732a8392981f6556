/*
 * Tests drive a real LauncherForm and check its fields, the settings file it writes and the
 * argument line its runtime logs. Private controls and methods are reached by reflection through
 * Get and Call, and each test builds the game folder it needs with MakeGame. Every test instance
 * gets a fresh temporary data folder, and the constructor empties the shared logs folder, so
 * launch logs and settings from earlier tests never leak in. WaitForLaunch pumps the form's
 * messages until it closes and the chosen runtime has written its log.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BurstLimitLauncher;
using Xunit;

// One test a job of the launcher, then the rules the jobs rest on. Each test keeps its settings in a
// temporary folder of its own (XDG_DATA_HOME), never the user's.
public class LauncherTests : IDisposable
{
    /// <summary>
    /// The seven fields in Fields order (fps, resolution, scale, antiAliasing, dither, vsync,
    /// fullscreen) for profile index 1, which is also the first-run default.
    /// </summary>
    private const string Equilibrado = "0,1,0,1,True,True,True";
    /// <summary>
    /// Shared by all tests and deleted in the constructor, so a log found later can only come from
    /// the current test's launch.
    /// </summary>
    private static readonly string Logs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".runtime", "logs");
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own GUID-named folder, removed
    /// again in Dispose.
    /// </summary>
    private readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    private readonly string settings;

    public LauncherTests()
    {
        // Process-wide, so the launcher built next reads and writes settings under this test's
        // folder, at the path stored in settings.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, "data"));
        settings = Path.Combine(temp, "data", "BurstLimitPort", "launcher.ini");
        // Without this, OpenLogs could pass on a folder left by an earlier test, and WaitForLaunch
        // could read an old log.
        if (Directory.Exists(Logs)) { Directory.Delete(Logs, true); }
    }

    public void Dispose()
    {
        Directory.Delete(temp, true);
    }

    [Fact]
    public void StartShowsArtworkLeftFormRightAndEquilibradoOnFirstRun()
    {
        LauncherForm form = new LauncherForm(false);
        PictureBox art = form.Controls.OfType<PictureBox>().Single();
        // The artwork spans x 0 to 300, and the form's controls start to its right, with the play
        // button at 328.
        Assert.Equal(new[] { 0, 300 }, new[] { art.Left, art.Width });
        Assert.Equal(328, Get<Button>(form, "play").Left);
        Assert.Equal(1, Get<ComboBox>(form, "preset").SelectedIndex);
        Assert.Equal(Equilibrado, Fields(form));
    }

    [Fact]
    public void DirectPlayLaunchesTheGameWhenShownAndCloses()
    {
        // The true argument selects direct play: the launch happens on Show, with no call to
        // LaunchGame.
        LauncherForm form = new LauncherForm(true);
        Get<TextBox>(form, "gamePath").Text = MakeGame(temp);
        form.Show();
        // First-run defaults map to 1920x1080, scale 1, fxaa and the 60 fps runtime.
        Assert.Equal(ArgumentLine(temp, "1920x1080", 1, "fxaa", "true"), WaitForLaunch(form, "burstlimit-60fps"));
        // The game path is saved even though the form closes by itself.
        Assert.Contains("game_path=" + temp, File.ReadAllLines(settings));
    }

    [Fact]
    public void PlayStartsTheRuntimeOfTheChosenModeSavesAndCloses()
    {
        // A folder path that ends with a backslash, as a drive root does.
        string game = MakeGame(Path.Combine(temp, "game\\"));
        LauncherForm form = new LauncherForm(false);
        Get<TextBox>(form, "gamePath").Text = game;
        Get<ComboBox>(form, "preset").SelectedIndex = 3;
        Get<ComboBox>(form, "fps").SelectedIndex = 1;
        form.Show();
        Call(form, "LaunchGame");
        // Preset 3 gives resolution index 3, scale index 1 and antiAliasing 2, which become
        // 3840x2160, scale 2 and fxaa_extreme. Fps index 1 picks the 30 fps runtime, and the path
        // keeps its trailing backslash.
        Assert.Equal(ArgumentLine(game, "3840x2160", 2, "fxaa_extreme", "true"), WaitForLaunch(form, "burstlimit-30fps"));
        Assert.Contains("fps=1", File.ReadAllLines(settings));
    }

    [Fact]
    public void OpenLogsCreatesTheLogsFolderAndOpensIt()
    {
        Call(new LauncherForm(false), "OpenLogs");
        Assert.True(Directory.Exists(Logs));
    }

    [Fact]
    public void ProfilesSetEveryFieldManualEditsSwitchToPersonalizadoWhichKeepsThem()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(settings));
        File.WriteAllLines(settings, new[] { "preset=2", "fullscreen=False" });
        LauncherForm form = new LauncherForm(false);
        ComboBox preset = Get<ComboBox>(form, "preset");
        // Index 4 keeps the current fields: fullscreen False comes from the file, and profile 2 is
        // not applied over them.
        preset.SelectedIndex = 4;
        Assert.Equal("0,1,0,0,False,True,False", Fields(form));
        string[] profiles = { "0,0,0,0,False,True,True", Equilibrado, "0,1,1,0,True,True,True", "0,3,1,2,True,True,True" };
        for (int i = 0; i < profiles.Length; i++)
        {
            // Every field first gets a value that the profile must overwrite.
            Get<ComboBox>(form, "fps").SelectedIndex = 1;
            Get<ComboBox>(form, "resolution").SelectedIndex = 2;
            Get<ComboBox>(form, "scale").SelectedIndex = 5;
            // Shifts antiAliasing one step past the profile's value, e.g. 2 becomes 0, so the
            // profile must change it.
            Get<ComboBox>(form, "antiAliasing").SelectedIndex = (int.Parse(profiles[i].Split(',')[3]) + 1) % 3;
            // Only profile 0 has dither False, so dither always starts opposite to the profile's
            // value.
            Get<CheckBox>(form, "dither").Checked = profiles[i].Contains("False");
            Get<CheckBox>(form, "vsync").Checked = false;
            Get<CheckBox>(form, "fullscreen").Checked = false;
            // Any manual edit has moved the preset to index 4.
            Assert.Equal(4, preset.SelectedIndex);
            preset.SelectedIndex = i;
            Assert.Equal(profiles[i], Fields(form));
        }
    }

    [Fact]
    public void SettingsSavedOnCloseLoadBackAndBadLinesAreSkipped()
    {
        LauncherForm form = new LauncherForm(false);
        Get<TextBox>(form, "gamePath").Text = " " + temp + " ";
        Get<ComboBox>(form, "preset").SelectedIndex = 3;
        Get<ComboBox>(form, "fps").SelectedIndex = 1;
        Get<ComboBox>(form, "scale").SelectedIndex = 15;
        Get<CheckBox>(form, "vsync").Checked = false;
        form.Show();
        form.Close();
        LauncherForm loaded = new LauncherForm(false);
        // The path was saved trimmed.
        Assert.Equal(temp, Get<TextBox>(loaded, "gamePath").Text);
        // Preset 3 followed by manual edits is saved as index 4, and the fields become profile 3
        // with fps 1, scale 15 and vsync off.
        Assert.Equal(4, Get<ComboBox>(loaded, "preset").SelectedIndex);
        Assert.Equal("1,3,15,2,True,False,True", Fields(loaded));

        // A saved profile is not applied over the saved fields; a line with no key does not stop the load.
        File.WriteAllLines(settings, new[] { "no key", "preset=0", "aa=2", "fps=x", "resolution=4", "scale=-1", "game_path=a=b" });
        loaded = new LauncherForm(false);
        // Only the first '=' splits a line, so the value keeps "a=b".
        Assert.Equal("a=b", Get<TextBox>(loaded, "gamePath").Text);
        Assert.Equal(0, Get<ComboBox>(loaded, "preset").SelectedIndex);
        // aa=2 is kept, while fps=x, resolution=4 and scale=-1 leave those fields at 0, 1 and 0.
        Assert.Equal("0,1,0,2,False,True,True", Fields(loaded));
    }

    [Fact]
    public void GameFolderCheckReportsTheFirstFailureInOrder()
    {
        LauncherForm form = new LauncherForm(false);
        string folder = Path.Combine(temp, "game");
        Get<TextBox>(form, "gamePath").Text = " " + folder + " ";
        Assert.Equal("A pasta selecionada não existe.", Problem(form));
        Directory.CreateDirectory(folder);
        Assert.Equal("default.xex não foi encontrado nessa pasta.", Problem(form));
        // One byte short of the size MakeGame writes, so only the size check fails.
        using (FileStream executable = File.Create(Path.Combine(folder, "default.xex"))) { executable.SetLength(7983103); }
        Assert.Equal("O default.xex não corresponde à versão USA testada (Title ID 424107DC).", Problem(form));
        using (FileStream executable = File.OpenWrite(Path.Combine(folder, "default.xex"))) { executable.SetLength(7983104); }
        Assert.Equal("A pasta LONG2DATA não foi encontrada.", Problem(form));
        Directory.CreateDirectory(Path.Combine(folder, "LONG2DATA"));
        // Null from Problem means ValidateGamePath returned true, and it trims the surrounding
        // spaces first.
        Assert.Null(Problem(form));
    }

    [Fact]
    public void GameRootIsTheFolderItselfFirstThenASubfolderElseNull()
    {
        LauncherForm form = new LauncherForm(false);
        Assert.Null(Call(form, "FindGameRoot", temp));
        string disc = MakeGame(Path.Combine(temp, "image", "disc"));
        // A game two levels down is found when the folder itself holds none.
        Assert.Equal(disc, Call(form, "FindGameRoot", temp));
        MakeGame(temp);
        // Once the folder itself holds a game, it wins over the nested one.
        Assert.Equal(temp, Call(form, "FindGameRoot", temp));
    }

    private static string MakeGame(string folder)
    {
        Directory.CreateDirectory(Path.Combine(folder, "LONG2DATA"));
        // Writes default.xex at the exact size ValidateGamePath accepts.
        using (FileStream executable = File.Create(Path.Combine(folder, "default.xex"))) { executable.SetLength(7983104); }
        return folder;
    }

    private static string ArgumentLine(string game, string resolution, int scale, string antiAliasing, string dither)
    {
        // Fullscreen and vsync stay at their defaults in every launch test, so only path,
        // resolution, scale, antiAliasing and dither vary.
        return "--game_data_root=" + game + " --gpu_plugin=xenos --gpu_allow_invalid_fetch_constants=true --resolution=" + resolution +
            " --resolution_scale=" + scale + " --swap_post_effect=" + antiAliasing + " --present_effect=bilinear --present_dither=" + dither +
            " --fullscreen=true --vsync=true";
    }

    // Waits for the form to close and the runtime stand-in to log its arguments; returns that line.
    private static string WaitForLaunch(Form form, string runtime)
    {
        string log = Path.Combine(Logs, runtime + ".log");
        // Up to 200 rounds of 50 ms, about ten seconds in all.
        for (int i = 0; i < 200 && !(form.IsDisposed && File.Exists(log)); i++)
        {
            // Runs pending messages on this thread, so the form can launch and close while the
            // test waits.
            Application.DoEvents();
            Thread.Sleep(50);
        }
        Assert.True(form.IsDisposed);
        // Single fails unless the runtime was started exactly once.
        return File.ReadAllLines(log).Single();
    }

    private static string Fields(LauncherForm form)
    {
        return string.Join(",", Get<ComboBox>(form, "fps").SelectedIndex, Get<ComboBox>(form, "resolution").SelectedIndex, Get<ComboBox>(form, "scale").SelectedIndex,
            Get<ComboBox>(form, "antiAliasing").SelectedIndex, Get<CheckBox>(form, "dither").Checked, Get<CheckBox>(form, "vsync").Checked, Get<CheckBox>(form, "fullscreen").Checked);
    }

    private static string Problem(LauncherForm form)
    {
        object[] arguments = { null };
        // Reflection writes the out parameter back into arguments[0], where the failure message is
        // read.
        return (bool)Call(form, "ValidateGamePath", arguments) ? null : (string)arguments[0];
    }

    private static object Call(LauncherForm form, string name, params object[] arguments)
    {
        // Renaming a private member makes GetMethod or GetField return null, so these helpers then
        // throw at run time and not at compile time.
        return typeof(LauncherForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, arguments);
    }

    private static T Get<T>(LauncherForm form, string name)
    {
        return (T)typeof(LauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }
}

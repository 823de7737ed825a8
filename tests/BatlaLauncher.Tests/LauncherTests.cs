using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using BatlaStubs;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(BatlaLauncher.Tests.LauncherTests))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BatlaLauncher.Tests;

// The real App and MainWindow, headless, against the stand-in server; settings go beside the test binary.
public class LauncherTests : IAsyncLifetime
{
    /// <summary>
    /// The AvaloniaTestApplication attribute above names this class, so Avalonia.Headless builds
    /// the real App from this method without a display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Port 0 lets the system pick a free port. The real address is known only after StartAsync, so
    /// InitializeAsync reads it back.
    /// </summary>
    readonly WebApplication server = StubServer.Build(["--urls", "http://127.0.0.1:0"]);
    readonly List<Window> windows = new();
    string url = "";

    /// <summary>
    /// Builds a path in the folder of the running executable, where the launcher's files are
    /// written and read.
    /// </summary>
    static string Beside(string name) => Path.Combine(Path.GetDirectoryName(Environment.ProcessPath)!, name);

    public async ValueTask InitializeAsync()
    {
        await server.StartAsync();
        url = server.Urls.First();
        // Deleting these makes each window start from defaults. File.Delete does nothing for a
        // missing file, so a clean folder does not fail.
        foreach (var f in new[] { "lang.txt", "graphics.txt", "token.txt", "game.txt" }) File.Delete(Beside(f));
        // Tests that rewrite server.txt rely on this reset to point the next test back at its own
        // server.
        File.WriteAllText(Beside("server.txt"), url);
    }

    public async ValueTask DisposeAsync()
    {
        // Every window from Open is closed before the server goes away, so none keeps working
        // against a dead address.
        foreach (var w in windows) w.Close();
        await server.DisposeAsync();
    }

    MainWindow Open()
    {
        var w = new MainWindow();
        w.Show();
        windows.Add(w);
        return w;
    }

    static async Task Until(Func<bool> done)
    {
        // Polls up to 400 times at 25 ms, about ten seconds. The final assert turns a timeout into
        // a test failure instead of letting the test go on.
        for (var i = 0; i < 400 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    static T Get<T>(Window w, string name) where T : Control => w.FindControl<T>(name)!;
    static string Text(Window w, string name) => Get<TextBlock>(w, name).Text ?? "";
    /// <summary>
    /// Joins the text of every TextBlock under the named control with newlines, so asserts can
    /// search across all cards at once.
    /// </summary>
    static string Texts(Window w, string name) => string.Join("\n", Get<Control>(w, name).GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
    /// <summary>
    /// Gives "" when the button's content is anything other than a string.
    /// </summary>
    static string Label(Window w, string name) => Get<Button>(w, name).Content as string ?? "";
    /// <summary>
    /// Raising ClickEvent runs the button's handlers at once, up to their first await, without any
    /// pointer input.
    /// </summary>
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    static void Click(Window w, string name) => Click(Get<Button>(w, name));
    /// <summary>
    /// Used for buttons found by Tag rather than by name. It throws if no button carries that key.
    /// </summary>
    static void ClickTagged(Window w, string key) => Click(w.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Tag == key));

    async Task<MainWindow> SignedIn(string login, string password)
    {
        var w = Open();
        Get<TextBox>(w, "LoginBox").Text = login;
        Get<TextBox>(w, "PassBox").Text = password;
        Click(w, "PlayButton");
        // The play label replacing the sign-in label marks the end of a successful sign-in.
        await Until(() => Label(w, "PlayButton") == Loc.T("btn.play"));
        return w;
    }

    async Task<JsonNode> Ask(string path, object body)
    {
        using var http = new HttpClient();
        var resp = await http.PostAsJsonAsync(url + path, body);
        // The body is parsed whatever the status code, so refusals come back as JSON with ok
        // false.
        return JsonNode.Parse(await resp.Content.ReadAsStringAsync())!;
    }

    [AvaloniaFact]
    public async Task StartShowsTheNewsOrWhyTheyFailed()
    {
        var w = Open();
        await Until(() => Text(w, "ServerLine") == Loc.T("server.online", url[7..]));
        Assert.Contains("Новая карта «Завод»", Texts(w, "NewsList"));
        Assert.True(Get<Control>(w, "PlayPage").IsVisible);
        // The server stops but url stays the same, so windows opened after this get no connection.
        await server.StopAsync();
        var down = Open();
        // The failure text begins with the news.failed message; the error detail after it is not
        // checked.
        await Until(() => Texts(down, "NewsList").StartsWith(Loc.T("news.failed", "")));
        Assert.Equal(Loc.T("server.unchecked", url[7..]), Text(down, "ServerLine"));
        // The listener never answers. It only records the first byte the launcher sends to an
        // address written without a scheme.
        using var bare = new TcpListener(IPAddress.Loopback, 0);
        bare.Start();
        File.WriteAllText(Beside("server.txt"), "127.0.0.1:" + ((IPEndPoint)bare.LocalEndpoint).Port);
        Open();
        using var client = await bare.AcceptTcpClientAsync();
        var first = new byte[1];
        await client.GetStream().ReadExactlyAsync(first);
        // 0x16 is the TLS handshake record type, so such an address is contacted over HTTPS.
        Assert.Equal(0x16, first[0]); // TLS handshake, not plain HTTP
    }

    [AvaloniaFact]
    public async Task SignInChecksTheFieldsAndRemembersThePass()
    {
        var w = Open();
        Click(w, "PlayButton");
        // Empty fields are rejected before any request, so this check needs no waiting.
        Assert.Equal(Loc.T("login.empty"), Text(w, "Status"));
        Get<TextBox>(w, "LoginBox").Text = "ivan";
        Get<TextBox>(w, "PassBox").Text = "wrong";
        Click(w, "PlayButton");
        // The launcher's own prefix comes first, followed by the server's error text.
        await Until(() => Text(w, "Status") == Loc.T("login.failed") + ": Неверный логин или пароль.");
        Get<TextBox>(w, "PassBox").Text = "batla123";
        Get<CheckBox>(w, "RememberBox").IsChecked = true;
        Click(w, "PlayButton");
        await Until(() => Label(w, "PlayButton") == Loc.T("btn.play"));
        Assert.Equal(Loc.T("login.hello", "ivan"), Text(w, "Status"));
        Assert.False(Get<Control>(w, "LoginForm").IsVisible);
        // token.txt holds the login on its first line and the token on its second.
        var saved = File.ReadAllLines(Beside("token.txt"));
        Assert.Equal("ivan", saved[0]);
        // The saved token must be one the server itself accepts for ivan.
        Assert.True((bool)(await Ask("/launcher/login", new { login = "ivan", token = saved[1] }))["ok"]!);
    }

    [AvaloniaFact]
    public async Task SignInByItselfWithTheSavedTokenOrForgetsIt()
    {
        var token = (string)(await Ask("/launcher/login", new { login = "ivan", password = "batla123" }))["token"]!;
        File.WriteAllLines(Beside("token.txt"), ["ivan", token]);
        var w = Open();
        await Until(() => Label(w, "PlayButton") == Loc.T("btn.play"));
        // A token the server never issued is refused. The launcher then deletes token.txt and
        // stays on sign-in.
        File.WriteAllLines(Beside("token.txt"), ["ivan", "forged"]);
        var refused = Open();
        await Until(() => !File.Exists(Beside("token.txt")));
        Assert.Equal(Loc.T("btn.signin"), Label(refused, "PlayButton"));
    }

    [AvaloniaFact]
    public async Task HistoryShowsTotalsAndCards()
    {
        var w = Open();
        ClickTagged(w, "hist.all");
        // Before sign-in, the history list holds only a prompt to sign in.
        Assert.Equal(Loc.T("hist.signin"), Texts(w, "HistList"));
        w = await SignedIn("ivan", "batla123");
        // The expected figures come from ivan's matches in data.json. The server leaves live
        // matches out of its totals.
        await Until(() => Get<StackPanel>(w, "RecentList").Children.Count == 3);
        var stats = Texts(w, "StatsBox");
        Assert.Contains("2 · 50%", stats);
        Assert.Contains("4100", stats);
        Assert.Contains(Loc.T("hist.live").ToUpperInvariant(), Texts(w, "RecentList"));
        ClickTagged(w, "hist.all");
        await Until(() => Texts(w, "HistList").Contains(Loc.T("hist.lost").ToUpperInvariant()));
        var all = Texts(w, "HistList");
        Assert.Contains("Порт · Командный бой", all);
        Assert.Contains(Loc.T("hist.map") + " · Командный бой", all);
        Assert.Contains(Loc.T("cls.tank") + " · ", all);
        Assert.Contains($" · {Loc.T("hist.dmgshort")} 1840 · {Loc.T("hist.score")} 920", all);
        Assert.Contains(Loc.T("hist.won").ToUpperInvariant(), all);
        // olga signs in with no matches, so both the list and the totals show their empty texts.
        var empty = await SignedIn("olga", "qwerty12");
        await Until(() => Texts(empty, "RecentList") == Loc.T("hist.empty"));
        Assert.Contains(Loc.T("stat.empty"), Texts(empty, "StatsBox"));
    }

    [AvaloniaFact]
    public async Task AvatarIsShownAndRemoved()
    {
        var token = (string)(await Ask("/launcher/login", new { login = "ivan", password = "batla123" }))["token"]!;
        var png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGNgYPj/HwAEAQH/7yMK/AAAAABJRU5ErkJggg==";
        // Uploads the avatar over the API as a.png, so the window finds it already set when it
        // signs in.
        await Ask("/launcher/avatar", new { login = "ivan", token, name = "a.png", data = png });
        var w = await SignedIn("ivan", "batla123");
        await Until(() => Get<Control>(w, "AvatarBig").IsVisible && Get<Control>(w, "AvatarBox").IsVisible);
        // This works only because the launcher reads server.txt again for each request. The drop
        // then fails, and the avatar must stay shown with an error in AvaStatus.
        File.WriteAllText(Beside("server.txt"), url + "/gone"); // 404 with no JSON
        Click(w, "AvaDrop");
        await Until(() => Text(w, "AvaStatus").Length > 0);
        Assert.True(Get<Control>(w, "AvatarBig").IsVisible);
        File.WriteAllText(Beside("server.txt"), url);
        Click(w, "AvaDrop");
        await Until(() => Text(w, "AvaStatus") == Loc.T("ava.dropped"));
        Assert.False(Get<Control>(w, "AvatarBig").IsVisible);
        // The server side must also be cleared: a token login now returns an empty avatar path.
        Assert.Equal("", (string?)(await Ask("/launcher/login", new { login = "ivan", token }))["avatar"]);
    }

    [AvaloniaFact]
    public async Task PromoCodeOpensOnceAndNeedsACode()
    {
        var w = await SignedIn("ivan", "batla123");
        Click(w, "PromoButton");
        Assert.Equal(Loc.T("promo.empty"), Text(w, "PromoStatus"));
        var box = Get<TextBox>(w, "PromoBox");
        box.Text = "batla2026";
        // Enter in the box submits the code just as the button does.
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        await Until(() => Text(w, "PromoStatus").StartsWith("Кейс открыт"));
        // A successful activation clears the box.
        Assert.Equal("", box.Text);
        // The server trims and upper-cases codes, so this is the same code as above and is refused
        // as already used.
        box.Text = "BATLA2026";
        Click(w, "PromoButton");
        await Until(() => Text(w, "PromoStatus") == "Этот промокод уже активирован.");
        // A refusal leaves the typed code in the box.
        Assert.Equal("BATLA2026", box.Text);
    }

    [AvaloniaFact]
    public void LanguageIsSwitchedAndKept()
    {
        var w = Open();
        // The change is saved and applied during this assignment, which is why the asserts below
        // need no waiting.
        Get<ComboBox>(w, "LangBox").SelectedIndex = 1;
        // The stored value is not the selected index; the check pins the launcher's own mapping.
        Assert.Equal("0", File.ReadAllText(Beside("lang.txt")));
        Assert.Equal("SIGN IN", Label(w, "PlayButton"));
        Assert.Equal("Medium", ((TextBlock)((ComboBoxItem)Get<ComboBox>(w, "QualityBox").SelectedItem!).Content!).Text);
        Assert.StartsWith("Launcher ", w.Title);
        // A new window reads lang.txt back and starts in the same language.
        var again = Open();
        Assert.Equal(1, Get<ComboBox>(again, "LangBox").SelectedIndex);
        Assert.Equal("SIGN IN", Label(again, "PlayButton"));
    }

    [AvaloniaFact]
    public void GraphicsAreSavedAndReadBack()
    {
        var w = Open();
        Get<ComboBox>(w, "QualityBox").SelectedIndex = 2;
        Get<CheckBox>(w, "WindowedBox").IsChecked = true;
        Get<ComboBox>(w, "SizeBox").SelectedIndex = 2;
        // The lines are the quality index, the windowed flag as 1, and the size text.
        Assert.Equal(["2", "1", "1920x1080"], File.ReadAllLines(Beside("graphics.txt")));
        var again = Open();
        Assert.Equal(2, Get<ComboBox>(again, "QualityBox").SelectedIndex);
        Assert.True(Get<CheckBox>(again, "WindowedBox").IsChecked);
        Assert.Equal("1920x1080", Get<ComboBox>(again, "SizeBox").SelectedItem);
    }

    [AvaloniaFact]
    public async Task PlayStartsTheGameWithItsSettings()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // game.txt points the launcher at an empty temporary folder, so the first Play finds no
        // Batla.exe.
        File.WriteAllText(Beside("game.txt"), dir);
        var w = await SignedIn("ivan", "batla123");
        Click(w, "PlayButton");
        Assert.Equal(Loc.T("game.missing", "Batla.exe", dir), Text(w, "Status"));
        var game = Path.Combine(dir, "Batla.exe");
        // A shell script posing as the game writes its arguments to game.log and sleeps one
        // second, so the launcher sees it running for a while. The Unix file mode below makes this
        // test work only off Windows.
        File.WriteAllText(game, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/game.log\"\nsleep 1\n");
        File.SetUnixFileMode(game, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        Get<CheckBox>(w, "WindowedBox").IsChecked = true;
        Get<ComboBox>(w, "SizeBox").SelectedIndex = 1;
        Click(w, "PlayButton");
        // The label changes as the process starts, without any waiting.
        Assert.Equal(Loc.T("btn.playing"), Label(w, "PlayButton"));
        Click(w, "PlayButton");
        // A click while the game runs only reports that it is running and starts nothing.
        Assert.Equal(Loc.T("status.running"), Text(w, "Status"));
        await Until(() => Text(w, "Status") == Loc.T("status.closed"));
        Assert.Equal(Loc.T("btn.play"), Label(w, "PlayButton"));
        // Windowed gives -screen-fullscreen 0, and size index 1 gives 1600 by 900. The token is 32
        // hex characters, matching the server's 16 random bytes.
        Assert.Matches("^-token [0-9a-f]{32} -lang 1 -quality 1 -screen-fullscreen 0 -screen-width 1600 -screen-height 900$", File.ReadAllText(Path.Combine(dir, "game.log")).Trim());
    }

    [AvaloniaFact]
    public async Task PresenceReachesDiscord()
    {
        // Points XDG_RUNTIME_DIR, where Discord's Unix IPC pipe is looked for, at a fresh
        // temporary folder.
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", Directory.CreateTempSubdirectory().FullName);
        var log = new StringWriter();
        using var stop = new CancellationTokenSource();
        var discord = Task.Run(() => StubDiscord.Serve(log, stop.Token));
        var w = Open();
        // Serve writes the log on a pool thread, so it is read under a lock. The test passes once
        // the presence details equal the window title.
        await Until(() => { lock (log) return log.ToString().Contains($"\"details\":\"{w.Title}\""); });
        // Cancelling and awaiting the fake Discord ensures it has stopped before the next test.
        stop.Cancel();
        await discord;
    }

    [AvaloniaFact]
    public void UpdateIsOnlyForAnInstalledLauncher()
    {
        var w = Open();
        // Run from the test binary, the launcher is not installed, so it only shows the dev note.
        ClickTagged(w, "upd.button");
        Assert.Equal(Loc.T("upd.dev"), Text(w, "UpdNote"));
    }
}

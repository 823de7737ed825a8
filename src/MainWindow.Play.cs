/*
 * Signs the player in through the launcher server, then starts the game, tracks its process and
 * mirrors that state on the play button and in Discord presence. OnPlay starts the game once
 * signed in; otherwise it sends the login and, when remember is checked, saves the login and the
 * server's token to token.txt. TryAutoLogin reuses that file and sets lastToken from it before the
 * request. Both paths end in SignedIn, which stores the token that GameArgs later hands to the
 * game. StartGame keeps one Process in game, and its Exited event is posted to the UI thread,
 * where GameClosed clears it so the next click can launch again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace BatlaLauncher
{
    public partial class MainWindow
    {
        /// <summary>
        /// Null while no game runs; StartGame refuses a second launch while it is set.
        /// </summary>
        Process? game;

        // одна кнопка: войти, играть, игра идёт
        void ShowPlayButton() => PlayButton.Content = Loc.T(!signedIn ? "btn.signin" : game != null ? "btn.playing" : "btn.play");

        /// <summary>
        /// This is async void, so failures must be caught here: an exception from the request, the
        /// token file or SignedIn is shown as login.failed with its message.
        /// </summary>
        async void OnPlay(object? sender, RoutedEventArgs e)
        {
            if (signedIn) { StartGame(); return; }
            var login = (LoginBox.Text ?? "").Trim();
            // The login is trimmed first, so a login of only spaces counts as empty.
            if (login.Length == 0 || string.IsNullOrEmpty(PassBox.Text)) { Say(Loc.T("login.empty")); return; }
            Say(Loc.T("login.progress"));
            try
            {
                var remember = RememberBox.IsChecked == true;
                var r = await Ask("/launcher/login", new Dictionary<string, object?> { ["login"] = login, ["remember"] = remember });
                if (!Ok(r)) { Say(Loc.T("login.failed") + ": " + Str(r!.Value, "error")); return; }
                // пароль не сохраняется — только логин и пропуск от сервера
                if (remember) File.WriteAllLines(Beside("token.txt"), new[] { login, Str(r!.Value, "token") });
                else File.Delete(Beside("token.txt"));
                // Awaited inside the try, so a failure while loading the avatar or history also
                // shows as a failed login.
                await SignedIn(login, r!.Value);
            }
            catch (Exception ex) { Say(Loc.T("login.failed") + ": " + ex.Message); }
        }

        /// <summary>
        /// Runs only when token.txt holds a non-empty login line and a non-empty token line;
        /// otherwise it returns without a message.
        /// </summary>
        async Task TryAutoLogin()
        {
            var saved = Settings("token.txt");
            if (saved.Length < 2 || saved[0].Length == 0 || saved[1].Length == 0) return;
            Say(Loc.T("login.auto", saved[0]));
            lastToken = saved[1];
            JsonElement? r;
            try { r = await Ask("/launcher/login", new Dictionary<string, object?> { ["login"] = saved[0] }); }
            catch (Exception ex) { lastToken = ""; Say(Loc.T("login.failed") + ": " + ex.Message); return; }
            if (Ok(r)) { await SignedIn(saved[0], r!.Value); return; }
            // A refusal from the server clears the token and deletes token.txt, so it is not tried
            // again.
            lastToken = "";
            File.Delete(Beside("token.txt"));
            Say(Loc.T("login.failed") + ": " + Str(r!.Value, "error"));
        }

        async Task SignedIn(string login, JsonElement r)
        {
            signedIn = true;
            signedInLogin = login;
            // Replaces the saved token with the one from this response.
            lastToken = Str(r, "token");
            Say(Loc.T("login.hello", login));
            LoginForm.IsVisible = false;
            ShowPlayButton();
            await ShowAvatar(Str(r, "avatar"));
            await LoadHistory();
        }

        // Batla.exe — в папке из game.txt, иначе от папки лаунчера вверх
        string? FindGame()
        {
            var named = Settings("game.txt").FirstOrDefault();
            var from = string.IsNullOrEmpty(named) ? Path.GetDirectoryName(Environment.ProcessPath) ?? "." : named;
            // Parent folders are walked only when game.txt names no folder; a named folder is
            // checked once, because the step then sets d to null. Example: a launcher in
            // C:\Games\Batla\Launcher checks Launcher, then Batla, Games and C:\.
            for (var d = new DirectoryInfo(from); d != null; d = string.IsNullOrEmpty(named) ? d.Parent : null)
                if (File.Exists(Path.Combine(d.FullName, "Batla.exe"))) return Path.Combine(d.FullName, "Batla.exe");
            Say(Loc.T("game.missing", "Batla.exe", from));
            return null;
        }

        // на маке игра идёт через wine64
        static string? FindWine() => (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Concat(new[] { "/opt/homebrew/bin", "/usr/local/bin" })
            .Select(d => Path.Combine(d, "wine64")).FirstOrDefault(File.Exists);

        List<string> GameArgs()
        {
            var args = new List<string> { "-token", lastToken, "-lang", Loc.Lang, "-quality", QualityBox.SelectedIndex.ToString() };
            if (WindowedBox.IsChecked != true) args.AddRange(new[] { "-screen-fullscreen", "1" });
            else
            {
                // Items look like "1600x900", so windowed mode at that size adds
                // -screen-fullscreen 0 -screen-width 1600 -screen-height 900.
                var size = ((string)SizeBox.SelectedItem!).Split('x');
                args.AddRange(new[] { "-screen-fullscreen", "0", "-screen-width", size[0], "-screen-height", size[1] });
            }
            return args;
        }

        void StartGame()
        {
            if (game != null) { Say(Loc.T("status.running")); return; }
            var exe = FindGame();
            if (exe == null) return;
            string? wine = null;
            // On macOS, a missing wine64 on PATH and in the two Homebrew folders stops the launch;
            // other systems run the exe directly.
            if (OperatingSystem.IsMacOS() && (wine = FindWine()) == null) { Say(Loc.T("wine.missing")); return; }
            var psi = new ProcessStartInfo(wine ?? exe) { WorkingDirectory = Path.GetDirectoryName(exe)! };
            // With wine, wine64 is the program and the exe its first argument; the working
            // directory is the game folder either way.
            if (wine != null) psi.ArgumentList.Add(exe);
            foreach (var a in GameArgs()) psi.ArgumentList.Add(a);
            try { game = Process.Start(psi)!; }
            catch (Exception ex) { Say(ex.Message); return; }
            // Exited fires only with EnableRaisingEvents set, and it arrives off the UI thread,
            // hence the Post.
            game.EnableRaisingEvents = true;
            game.Exited += (_, _) => Dispatcher.UIThread.Post(GameClosed);
            presenceState = Loc.T("hist.live");
            Say(Loc.T("status.started"));
            ShowPlayButton();
            ShowPresence();
        }

        void GameClosed()
        {
            game = null;
            presenceState = "";
            Say(Loc.T("status.closed"));
            ShowPlayButton();
            ShowPresence();
        }

        void StartPresence()
        {
            discord.Start();
            ShowPresence();
        }

        /// <summary>
        /// Presence details are the window title and the state is the hist.live text while the game
        /// runs, empty otherwise.
        /// </summary>
        void ShowPresence() => discord.Show(Title ?? "", presenceState);

        protected override void OnClosed(EventArgs e)
        {
            discord.Dispose();
            base.OnClosed(e);
        }
    }
}

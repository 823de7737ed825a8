/*
 * Keeps launcher settings in small text files beside the executable and applies them to the
 * window. Settings reads a file as trimmed lines and gives an empty array when it cannot be read,
 * so each caller falls back to a default; changes are written back at once. ApplyLanguage relabels
 * every control carrying a string Tag and refreshes the play button and presence, and a language
 * change also reloads news and history. Graphics values are set before their change handlers are
 * attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;

namespace BatlaLauncher
{
    public partial class MainWindow
    {
        // адреса сообществ игры — в одном месте
        static readonly Dictionary<string, string> Social = new Dictionary<string, string>
        {
            ["Discord"] = "https://discord.gg/batla",
            ["Telegram"] = "https://t.me/batla",
            ["VK"] = "https://vk.com/batla",
        };

        static readonly string[] Sizes = { "1280x720", "1600x900", "1920x1080", "2560x1440" };

        static string Version => typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "";
        static string Host => Server.Replace("https://", "").Replace("http://", "");

        // настройки — текстовые файлы рядом с программой, как server.txt
        static string Beside(string name) => Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? ".", name);

        static string[] Settings(string name)
        {
            // Any read failure, a missing file included, gives an empty array.
            try { return File.ReadAllLines(Beside(name)).Select(l => l.Trim()).ToArray(); }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>
        /// Falls back to "1" when lang.txt is missing or its first line is empty.
        /// </summary>
        static string ReadLang() => Settings("lang.txt").FirstOrDefault() is { Length: > 0 } l ? l : "1";

        void OnLangChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Box index 1 stores "0" and any other index stores "1".
            Loc.Lang = LangBox.SelectedIndex == 1 ? "0" : "1";
            File.WriteAllText(Beside("lang.txt"), Loc.Lang);
            ApplyLanguage();
            _ = LoadNews();
            _ = LoadHistory();
        }

        // у элемента окна в Tag — ключ его текста в Loc
        void ApplyLanguage()
        {
            Title = Loc.T("title.version", Version);
            foreach (var c in this.GetLogicalDescendants().OfType<Control>())
            {
                // Controls without a string Tag keep their text; a TextBox gets a placeholder, so
                // typed input is left alone.
                if (c.Tag is not string key) continue;
                if (c is TextBlock t) t.Text = Loc.T(key);
                else if (c is TextBox b) b.PlaceholderText = Loc.T(key);
                else if (c is ContentControl cc) cc.Content = Loc.T(key);
            }
            VersionLine.Text = Loc.T("upd.version", Version);
            ShowPlayButton();
            ShowPresence();
        }

        // graphics.txt: качество 0–2, в окне 0/1, размер окна
        void SetupGraphics()
        {
            var g = Settings("graphics.txt");
            SizeBox.ItemsSource = Sizes;
            // A missing, unparsable or out-of-range quality falls back to 1.
            QualityBox.SelectedIndex = g.Length > 0 && int.TryParse(g[0], out var q) && q is >= 0 and <= 2 ? q : 1;
            WindowedBox.IsChecked = g.Length > 1 && g[1] == "1";
            // An unknown or missing size gives IndexOf -1, which Math.Max turns into 0, the
            // 1280x720 entry.
            SizeBox.SelectedIndex = Math.Max(0, Array.IndexOf(Sizes, g.Length > 2 ? g[2] : ""));
            // Attached after the values are set, so setup itself does not rewrite graphics.txt.
            QualityBox.SelectionChanged += (_, _) => SaveGraphics();
            SizeBox.SelectionChanged += (_, _) => SaveGraphics();
            WindowedBox.IsCheckedChanged += (_, _) => SaveGraphics();
        }

        /// <summary>
        /// Lines are written in the order SetupGraphics reads them: quality, windowed flag, size.
        /// </summary>
        void SaveGraphics() => File.WriteAllLines(Beside("graphics.txt"),
            new[] { QualityBox.SelectedIndex.ToString(), WindowedBox.IsChecked == true ? "1" : "0", (string)SizeBox.SelectedItem! });

        void SetupSocial()
        {
            foreach (var (name, url) in Social)
            {
                var link = new Button { Content = name };
                link.Click += async (_, _) => await Launcher.LaunchUriAsync(new Uri(url));
                SocialLinks.Children.Add(link);
            }
        }

        async void OnCheckUpdate(object? sender, RoutedEventArgs e)
        {
            // Without SelfPath and without MacBundle the check is skipped with upd.dev.
            if (SelfPath == null && MacBundle == null) { UpdNote.Text = Loc.T("upd.dev"); return; }
            UpdNote.Text = Loc.T("upd.checking");
            await CheckSelfUpdate();
            // An error text wins; a found update leaves the note empty; otherwise it reports the
            // current version as latest.
            UpdNote.Text = updError.Length > 0 ? Loc.T("upd.failed", updError) : updFound ? "" : Loc.T("upd.latest", Version);
        }
    }
}

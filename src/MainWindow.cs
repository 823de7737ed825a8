/*
 * Runs the launcher's main window. The constructor sets up language and pages, then queues one
 * async chain on the UI thread: self-update check, news, auto sign-in, then presence. Signed-in
 * requests go through Ask, which posts JSON with the current login, password box text and token.
 * Replies are read by tolerant helpers that return 0, "" or false for missing or mistyped fields.
 * History, avatar and promo handlers build cards or status lines from those replies. The
 * self-update path compares an MD5 of the running binary with the server's, downloads and verifies
 * a replacement, swaps it in, relaunches and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace BatlaLauncher
{
    public partial class MainWindow : Window
    {
        // адрес сервера берём из server.txt рядом с программой — так адрес меняют
        // без пересборки; без файла — стандартный.
        static string Server
        {
            get
            {
                try
                {
                    var f = Beside("server.txt");
                    if (File.Exists(f))
                    {
                        var s = File.ReadAllText(f).Trim();
                        if (s.Length > 0) return s.StartsWith("http") ? s.TrimEnd('/') : "https://" + s.TrimEnd('/');
                    }
                }
                catch { }
                return DefaultServer;
            }
        }

        // ── админка ──
        string adminTab = "summary";
        string adminTarget = "";
        string adminSearch = "";
        /// <summary>
        /// Relative path of the current avatar on the server; empty means no avatar.
        /// </summary>
        string avatarUrl = "";
        /// <summary>
        /// Holds the last update failure text; CheckSelfUpdate clears it at the start of each
        /// check.
        /// </summary>
        string updError = "";

        string section = "play";            // play (главная) · history
        string signedInLogin = "";          // чей сейчас вход — для истории и аватара
        readonly Dictionary<string, Bitmap> iconCache = new Dictionary<string, Bitmap>();
        readonly Discord discord = new Discord();
        string presenceState = "";
        /// <summary>
        /// Sent as "token" in every Ask body alongside the login and password.
        /// </summary>
        string lastToken = "";
        readonly Dictionary<int, Bitmap> mapThumbs = new Dictionary<int, Bitmap>();
        const string DefaultServer = "http://localhost:5080";
        /// <summary>
        /// One client shared by all requests in this window, including downloads.
        /// </summary>
        static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// Gates the history, avatar and promo actions; while false they show a sign-in hint
        /// instead of calling the server.
        /// </summary>
        bool signedIn;
        /// <summary>
        /// Set only once an update has actually been found and started; reset by each
        /// CheckSelfUpdate.
        /// </summary>
        bool updFound;

        public MainWindow()
        {
            InitializeComponent();
            SetupSocial();
            // Stays "unchecked" until LoadNews gets a valid reply, which switches it to "online".
            ServerLine.Text = Loc.T("server.unchecked", Host);
            Loc.Lang = ReadLang();
            SetupGraphics();
            // Index 1 is chosen when the language code is "0", otherwise 0. The handler is
            // attached after this assignment so the initial selection does not fire OnLangChanged.
            LangBox.SelectedIndex = Loc.Lang == "0" ? 1 : 0;
            LangBox.SelectionChanged += OnLangChanged;
            ApplyLanguage();
            ShowSection("play");
            // Clears leftovers of a previous update before this run's update check can create new
            // ones.
            DropOldCopy();
            // Posted so the chain runs after the constructor returns. Each step is awaited in
            // turn, so news and auto sign-in start only after the update check has finished.
            Dispatcher.UIThread.Post(async () =>
            {
                await CheckSelfUpdate();
                await LoadNews();
                await TryAutoLogin();
                StartPresence();
            });
        }

        /// <summary>
        /// Looks up a theme brush by key, such as Card, Ink, Text, Muted, Dim, Red, Lime or Edge.
        /// </summary>
        IBrush C(string key) => (IBrush)this.FindResource(key)!;

        TextBlock Note(string text, string colorKey) => new TextBlock { Text = text, Foreground = C(colorKey), TextWrapping = TextWrapping.Wrap };

        /// <summary>
        /// The shared rounded frame used by news, totals and the empty-stats panel.
        /// </summary>
        Border Card(Control child) => new Border { Background = C("Card"), BorderBrush = C("Ink"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16), Child = child };

        void Say(string text)
        {
            Status.Text = text;
        }

        // каждый запрос к серверу несёт те же данные входа
        async Task<JsonElement?> Ask(string path, Dictionary<string, object?>? extra = null)
        {
            // Every request carries the same three credential keys.
            var body = new Dictionary<string, object?>
            {
                ["login"] = signedInLogin, ["password"] = PassBox.Text ?? "", ["token"] = lastToken,
            };
            // Extra keys are written through the indexer, so a key with the same name replaces the
            // base value instead of throwing.
            if (extra != null) foreach (var kv in extra) body[kv.Key] = kv.Value;
            // The HTTP status is not checked here; whatever body comes back is parsed. A non-JSON
            // body throws a JsonException that the caller must catch.
            using var resp = await Http.PostAsync(Server + path,
                new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
            // Clone returns an element independent of the parsed document, so callers can keep it
            // after this method returns.
            return JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.Clone();
        }

        /// <summary>
        /// Only a literal JSON true counts. Null, a missing "ok", the string "true" or the number 1
        /// all mean failure, unlike Yes, which also accepts non-zero numbers.
        /// </summary>
        static bool Ok(JsonElement? r) => r.HasValue && r.Value.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;

        /// <summary>
        /// GetInt32 throws for a number with a fraction or outside int range (for example 1.5 or
        /// 3000000000), so such values do not become 0.
        /// </summary>
        static int Int(JsonElement o, string key) => o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
        static double Dbl(JsonElement o, string key) => o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
        static bool Yes(JsonElement o, string key) => o.TryGetProperty(key, out var v)
            && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetInt32() != 0));
        static string Str(JsonElement o, string key) => o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        // имя из словаря в ответе сервера с запасным вариантом — на случай, если
        // у сервера нет этих таблиц
        static string NameOf(JsonElement root, string dict, int id, string fallback)
        {
            // Looks up root[dict][id] with the id as an invariant string. For id 7 and
            // {"maps":{"7":"Dust"}} it returns "Dust". A missing table, missing key or non-string
            // entry returns the fallback.
            if (root.TryGetProperty(dict, out var d) && d.ValueKind == JsonValueKind.Object
                && d.TryGetProperty(id.ToString(System.Globalization.CultureInfo.InvariantCulture), out var n)
                && n.ValueKind == JsonValueKind.String)
                return n.GetString() ?? fallback;
            return fallback;
        }

        /// <summary>
        /// Zero or negative (missing) timestamps read as "long ago". Results are truncated: 90
        /// minutes ago gives TotalHours 1.5, which prints "1" plus the hour word. A timestamp in
        /// the future gives a negative span and reads as "now".
        /// </summary>
        static string Ago(double ts)
        {
            if (ts <= 0) return Loc.T("ago.long");
            var d = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds((long)ts);
            if (d.TotalMinutes < 1) return Loc.T("ago.now");
            if (d.TotalHours < 1) return (int)d.TotalMinutes + " " + Loc.T("ago.min");
            if (d.TotalDays < 1) return (int)d.TotalHours + " " + Loc.T("ago.hour");
            return (int)d.TotalDays + " " + Loc.T("ago.day");
        }

        /// <summary>
        /// 3 is tank and 2 is scout. Any other value, including the 0 that a missing field gives,
        /// is shown as soldier.
        /// </summary>
        static string ClassName(int cls) => cls switch
        {
            3 => Loc.T("cls.tank"),
            2 => Loc.T("cls.scout"),
            _ => Loc.T("cls.soldier"),
        };

        void ShowSection(string name)
        {
            section = name;
            PlayPage.IsVisible = name == "play";
            HistoryPage.IsVisible = name == "history";
            // History reloads every time it is shown. The task is discarded because LoadHistory
            // catches its own errors.
            if (name == "history") _ = LoadHistory();
        }

        void OnShowHistory(object? sender, RoutedEventArgs e) => ShowSection("history");
        void OnHideHistory(object? sender, RoutedEventArgs e) => ShowSection("play");

        async Task LoadNews()
        {
            try
            {
                // GetStringAsync throws on a non-success status. A reply whose "ok" is not true or
                // non-zero becomes an IOException carrying the server's error text. Both end in
                // the catch below.
                var root = JsonDocument.Parse(await Http.GetStringAsync(Server + "/launcher/news")).RootElement;
                if (!Yes(root, "ok")) throw new IOException(Str(root, "error"));
                ServerLine.Text = Loc.T("server.online", Host);
                NewsList.Children.Clear();
                if (root.TryGetProperty("news", out var arr) && arr.ValueKind == JsonValueKind.Array)
                    foreach (var n in arr.EnumerateArray()) NewsList.Children.Add(NewsCard(n));
                // Also covers a reply without a "news" array.
                if (NewsList.Children.Count == 0) NewsList.Children.Add(Note(Loc.T("news.empty"), "Dim"));
            }
            catch (Exception e)
            {
                ServerLine.Text = Loc.T("server.unchecked", Host);
                NewsList.Children.Clear();
                NewsList.Children.Add(Note(Loc.T("news.failed", e.Message), "Red"));
            }
        }

        Border NewsCard(JsonElement n)
        {
            var s = new StackPanel { Spacing = 4 };
            s.Children.Add(new TextBlock { Text = Str(n, "title"), FontSize = 15, FontWeight = FontWeight.Bold, Foreground = C("Text"), TextWrapping = TextWrapping.Wrap });
            s.Children.Add(Note(Str(n, "text"), "Muted"));
            // A card with no "ts" shows "long ago".
            s.Children.Add(new TextBlock { Text = Ago(Dbl(n, "ts")), FontSize = 11.5, Foreground = C("Dim") });
            return Card(s);
        }

        async Task LoadHistory()
        {
            // сообщения «войдите»/«матчей нет» нужны в обеих колонках
            HistList.Children.Clear();
            // HistList is cleared before the try so an error message from the catch never piles up
            // on older content.
            try
            {
                RecentList.Children.Clear();
                FillStats(null);
                // Both columns get the hint so neither is left blank.
                if (!signedIn)
                {
                    HistList.Children.Add(Note(Loc.T("hist.signin"), "Dim"));
                    RecentList.Children.Add(Note(Loc.T("hist.signin"), "Dim"));
                    return;
                }
                var r = await Ask("/launcher/matches", new Dictionary<string, object?> { ["limit"] = 50 });
                // A refusal is shown only in the history column; the recent column stays empty.
                if (!Ok(r))
                {
                    // The server's own error text is preferred; an empty or missing one falls back
                    // to the generic refusal text.
                    HistList.Children.Add(Note(r != null && Str(r.Value, "error") is { Length: > 0 } err ? err : Loc.T("adm.refused"), "Red"));
                    return;
                }
                var root = r!.Value;
                // Missing totals, or totals with zero games, make FillStats show the empty-stats
                // card.
                FillStats(root.TryGetProperty("totals", out var t) ? t : null);
                if (!root.TryGetProperty("matches", out var arr) || arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() == 0)
                {
                    HistList.Children.Add(Note(Loc.T("hist.empty"), "Dim"));
                    RecentList.Children.Add(Note(Loc.T("hist.empty"), "Dim"));
                    return;
                }
                // The full list goes to the history page, and the first three matches go to the
                // recent column.
                HistList.Children.Add(MatchList(arr, root));
                FillRecent(arr, root);
            }
            catch (Exception e)
            {
                // Network failures and non-JSON replies thrown by Ask land here.
                HistList.Children.Add(Note(Loc.T("hist.failed") + ": " + e.Message, "Red"));
            }
        }

        Border TotalsCard(JsonElement t)
        {
            // Missing counters read as 0.
            int games = Int(t, "games"), wins = Int(t, "wins"), kills = Int(t, "kills"), deaths = Int(t, "deaths");
            var card = new StackPanel { Spacing = 10 };
            card.Children.Add(new TextBlock { Text = Loc.T("hist.totals"), FontSize = 16, FontWeight = FontWeight.Bold, Foreground = C("Text") });
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 22 };
            // Local helper that appends a label/value pair to the row it captures.
            void cell(string label, string value)
            {
                var s = new StackPanel { Spacing = 2 };
                s.Children.Add(new TextBlock { Text = label, FontSize = 11.5, Foreground = C("Muted") });
                s.Children.Add(new TextBlock { Text = value, FontSize = 19, FontWeight = FontWeight.Bold, Foreground = C("Text") });
                row.Children.Add(s);
            }
            cell(Loc.T("hist.games"), games.ToString());
            // The percentage uses integer division: 7 wins of 9 games gives 700/9 = 77, shown as
            // "7 · 77%". With no games it prints "0", which avoids dividing by zero.
            cell(Loc.T("hist.wins"), games > 0 ? wins + " · " + (wins * 100 / games) + "%" : "0");
            cell(Loc.T("hist.kills"), kills.ToString());
            cell(Loc.T("hist.deaths"), deaths.ToString());
            // Kills 10 and deaths 4 give "2.50", always with a dot because of the invariant
            // culture. With no deaths the kill count is shown as is.
            cell("K/D", deaths > 0 ? ((double)kills / deaths).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : kills.ToString());
            cell(Loc.T("hist.damage"), Int(t, "damage").ToString());
            card.Children.Add(row);
            return Card(card);
        }

        StackPanel MatchList(JsonElement arr, JsonElement root)
        {
            var col = new StackPanel { Spacing = 8 };
            foreach (var m in arr.EnumerateArray()) col.Children.Add(MatchCard(m, root));
            return col;
        }

        Border MatchCard(JsonElement m, JsonElement root)
        {
            // The accent is a theme key; live matches use "Dim", and the stripe swaps that for
            // "Edge".
            var (kind, accent) = Outcome(m);
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            var stripe = new Border { Width = 4, CornerRadius = new CornerRadius(2), Background = C(accent == "Dim" ? "Edge" : accent), Margin = new Thickness(0, 2, 14, 2) };
            Grid.SetColumn(stripe, 0);
            grid.Children.Add(stripe);
            var left = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            // Map and mode names come from the "maps" and "modes" tables in the same reply, with
            // localized generic words as fallback.
            left.Children.Add(new TextBlock { Text = NameOf(root, "maps", Int(m, "map"), Loc.T("hist.map")) + " · " + NameOf(root, "modes", Int(m, "mode"), Loc.T("hist.mode")), FontSize = 15, FontWeight = FontWeight.Bold, Foreground = C("Text"), TextWrapping = TextWrapping.Wrap });
            var bits = ClassName(Int(m, "cls")) + " · " + Ago(Dbl(m, "ts"));
            // Damage and score are appended only when positive, so a missing or zero value adds
            // nothing.
            if (Int(m, "damage") > 0) bits += $" · {Loc.T("hist.dmgshort")} {Int(m, "damage")}";
            if (Int(m, "score") > 0) bits += $" · {Loc.T("hist.score")} {Int(m, "score")}";
            left.Children.Add(new TextBlock { Text = bits, FontSize = 12.5, Foreground = C("Muted"), TextWrapping = TextWrapping.Wrap });
            Grid.SetColumn(left, 1);
            grid.Children.Add(left);
            // результат и убийства показываются всегда — иначе карточка не
            // отвечает на главный вопрос: сколько он убил и умер
            var right = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            right.Children.Add(new TextBlock { Text = $"{Int(m, "kills")} / {Int(m, "deaths")}", FontSize = 17, FontWeight = FontWeight.Bold, Foreground = C("Text"), HorizontalAlignment = HorizontalAlignment.Right });
            // Assumes the accent resource is a solid-color brush. Its color is reused at 16%
            // opacity for the pill fill and 55% for its border.
            var color = ((ISolidColorBrush)C(accent)).Color;
            var pill = new Border { Background = new SolidColorBrush(color, 0.16), BorderBrush = new SolidColorBrush(color, 0.55), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 2), HorizontalAlignment = HorizontalAlignment.Right,
                Child = new TextBlock { Text = kind.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeight.Bold, LetterSpacing = 0.6, Foreground = C(accent) } };
            right.Children.Add(pill);
            Grid.SetColumn(right, 2);
            grid.Children.Add(right);
            // Same frame as Card, with tighter padding.
            return new Border { Background = C("Card"), BorderBrush = C("Ink"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 11), Child = grid };
        }

        /// <summary>
        /// "live" is checked first, so a match flagged both live and won still shows as live.
        /// Anything not live and not won counts as lost.
        /// </summary>
        static (string, string) Outcome(JsonElement m) =>
            Yes(m, "live") ? (Loc.T("hist.live"), "Dim") : Yes(m, "won") ? (Loc.T("hist.won"), "Lime") : (Loc.T("hist.lost"), "Red");

        void FillStats(JsonElement? totals)
        {
            // Only totals with at least one game get the full card.
            if (totals is { } t && Int(t, "games") > 0) { StatsBox.Child = TotalsCard(t); return; }
            var s = new StackPanel { Spacing = 4 };
            s.Children.Add(new TextBlock { Text = Loc.T("stat.empty"), FontSize = 16, FontWeight = FontWeight.Bold, Foreground = C("Text") });
            s.Children.Add(Note(Loc.T("stat.emptyhint"), "Muted"));
            StatsBox.Child = Card(s);
        }

        void FillRecent(JsonElement arr, JsonElement root)
        {
            // Take(3) shows at most three cards, and fewer if the array is shorter.
            foreach (var m in arr.EnumerateArray().Take(3)) RecentList.Children.Add(MatchCard(m, root));
        }

        // ── аватар на сервере ──
        async Task ShowAvatar(string? url)
        {
            // The remove button stays hidden until an image has actually loaded.
            avatarUrl = url ?? "";
            AvaDrop.IsVisible = false;
            // An empty path hides both avatar images. A failed download below also hides them, but
            // avatarUrl keeps the path.
            if (avatarUrl.Length == 0) { AvatarBox.IsVisible = AvatarBig.IsVisible = false; return; }
            try
            {
                var bytes = await Http.GetByteArrayAsync(Server + avatarUrl);
                using var ms = new MemoryStream(bytes);
                var bmp = new Bitmap(ms);
                AvatarImage.Source = bmp; AvatarBig.Source = bmp;
                AvatarBox.IsVisible = AvatarBig.IsVisible = true;
                AvaDrop.IsVisible = true;
            }
            catch { AvatarBox.IsVisible = AvatarBig.IsVisible = false; }
        }

        /// <summary>
        /// Empty text hides the status line instead of leaving an empty gap.
        /// </summary>
        void AvaSay(string text, string colorKey)
        {
            AvaStatus.Text = text;
            AvaStatus.Foreground = C(colorKey);
            AvaStatus.IsVisible = text.Length > 0;
        }

        void PromoSay(string text, string colorKey)
        {
            PromoStatus.Text = text;
            PromoStatus.Foreground = C(colorKey);
            PromoStatus.IsVisible = text.Length > 0;
        }

        /// <summary>
        /// An async void event handler, so every failure after the picker has to be caught inside
        /// and shown in the status line.
        /// </summary>
        async void OnPickAvatar(object sender, RoutedEventArgs e)
        {
            if (!signedIn) { AvaSay(Loc.T("hist.signin"), "Red"); return; }
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Loc.T("ava.pick"), AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType(Loc.T("ava.kind")) { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp" } } }
            });
            // The picker returns an empty list when the user cancels.
            if (files.Count == 0) return;
            try
            {
                byte[] bytes;
                using (var src = await files[0].OpenReadAsync())
                using (var ms = new MemoryStream())
                {
                    await src.CopyToAsync(ms);
                    bytes = ms.ToArray();
                }
                // The limit is 4 × 1024 × 1024 = 4,194,304 raw bytes, checked after the whole file
                // has been read and before base64 encoding enlarges it by about a third.
                if (bytes.Length > 4 * 1024 * 1024) { AvaSay(Loc.T("ava.big"), "Red"); return; }
                AvaSay(Loc.T("ava.sending"), "Muted");
                var r = await Ask("/launcher/avatar", new Dictionary<string, object?>
                {
                    ["name"] = files[0].Name, ["data"] = Convert.ToBase64String(bytes),
                });
                if (!Ok(r)) { AvaSay(r != null && Str(r.Value, "error") is { Length: > 0 } err ? err : Loc.T("adm.refused"), "Red"); return; }
                // The reply's "avatar" path is then downloaded and shown.
                await ShowAvatar(Str(r!.Value, "avatar"));
                AvaSay(Loc.T("ava.done"), "Lime");
            }
            catch (Exception ex) { AvaSay(ex.Message, "Red"); }
        }

        async void OnDropAvatar(object sender, RoutedEventArgs e)
        {
            if (!signedIn) { AvaSay(Loc.T("hist.signin"), "Red"); return; }
            try
            {
                // Posts empty image data; on success the avatar is hidden locally.
                var r = await Ask("/launcher/avatar", new Dictionary<string, object?> { ["data"] = "" });
                if (!Ok(r)) { AvaSay(r != null && Str(r.Value, "error") is { Length: > 0 } err ? err : Loc.T("adm.refused"), "Red"); return; }
                await ShowAvatar("");
                AvaSay(Loc.T("ava.dropped"), "Lime");
            }
            catch (Exception ex) { AvaSay(ex.Message, "Red"); }
        }

        // Enter в поле — то же, что кнопка
        void OnPromoKey(object? sender, KeyEventArgs e) { if (e.Key == Key.Enter) OnPromo(sender!, new RoutedEventArgs()); }

        /// <summary>
        /// The button is disabled only after the local checks pass. The finally re-enables it on
        /// every path inside the try, including early returns.
        /// </summary>
        async void OnPromo(object sender, RoutedEventArgs e)
        {
            if (!signedIn) { PromoSay(Loc.T("hist.signin"), "Red"); return; }
            var code = (PromoBox.Text ?? "").Trim();
            if (code.Length == 0) { PromoSay(Loc.T("promo.empty"), "Red"); return; }
            PromoButton.IsEnabled = false;
            try
            {
                var r = await Ask("/launcher/promo", new Dictionary<string, object?> { ["code"] = code });
                if (!Ok(r)) { PromoSay(r != null && Str(r.Value, "error") is { Length: > 0 } err ? err : Loc.T("adm.refused"), "Red"); return; }
                PromoBox.Text = ""; // поле очищается только после успешного ответа
                // The success text comes from the server's "message" field.
                PromoSay(Str(r!.Value, "message"), "Lime");
            }
            catch (Exception ex) { PromoSay(ex.Message, "Red"); }
            finally { PromoButton.IsEnabled = true; }
        }

        // путь к своему exe; под другим именем — null
        static string? SelfPath
        {
            // The file name is compared case-insensitively. A renamed copy, or running through a
            // separate host executable, returns null, and the exe update path is then skipped.
            get
            {
                var p = Environment.ProcessPath;
                if (p == null) return null;
                if (!Path.GetFileName(p).Equals("BatlaLauncher.exe", StringComparison.OrdinalIgnoreCase)) return null;
                return p;
            }
        }

        // остатки прошлого обновления: .old рядом с exe, на маке — старый бандл и временные папки
        static void DropOldCopy()
        {
            // Each cleanup has its own try, so a locked .old file does not stop the bundle
            // cleanup. All errors are ignored.
            try
            {
                var self = SelfPath;
                if (self != null && File.Exists(self + ".old")) File.Delete(self + ".old");
            }
            catch { }
            try
            {
                var bundle = MacBundle;
                if (bundle != null)
                {
                    var dir = Path.GetDirectoryName(bundle);
                    if (dir != null)
                    {
                        var old = MacOldPath(bundle);
                        if (Directory.Exists(old)) Directory.Delete(old, true);
                        // Removes work folders left by any earlier process, whatever its id.
                        foreach (var d in Directory.GetDirectories(dir, ".batla-update-*")) Directory.Delete(d, true);
                    }
                }
            }
            catch { }
        }

        // путь к .app, если запущены изнутри бандла (…/X.app/Contents/MacOS/…)
        static string? MacBundle
        {
            // Walks three levels up from the executable. For a path like
            // /Applications/X.app/Contents/MacOS/X it returns /Applications/X.app. Any other
            // layout, or a non-macOS system, returns null.
            get
            {
                if (!OperatingSystem.IsMacOS()) return null;
                var exe = Environment.ProcessPath;
                var macos = exe == null ? null : Path.GetDirectoryName(exe);
                var contents = macos == null ? null : Path.GetDirectoryName(macos);
                var app = contents == null ? null : Path.GetDirectoryName(contents);
                if (app == null || Path.GetFileName(macos) != "MacOS" || Path.GetFileName(contents) != "Contents"
                    || !app.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) return null;
                return app;
            }
        }

        /// <summary>
        /// A hidden sibling folder: ".../X.app" becomes ".../.X.app.old".
        /// </summary>
        static string MacOldPath(string bundle) => Path.Combine(Path.GetDirectoryName(bundle)!, "." + Path.GetFileName(bundle) + ".old");

        /// <summary>
        /// Hashes the DLL inside the bundle rather than the whole bundle. Without that DLL no check
        /// happens.
        /// </summary>
        async Task CheckMacUpdate(string bundle)
        {
            var mine = Path.Combine(bundle, "Contents", "MacOS", "BatlaLauncher.dll");
            if (!File.Exists(mine)) return;
            // The process id in the name keeps two launcher instances from sharing one work
            // folder.
            var work = Path.Combine(Path.GetDirectoryName(bundle)!, ".batla-update-" + Environment.ProcessId);
            try
            {
                var info = JsonDocument.Parse(await Http.GetStringAsync(Server + "/launcher/version?os=mac")).RootElement;
                // GetString on a non-string "md5" throws, and the catch below reports it.
                if (!Yes(info, "ok") || !info.TryGetProperty("md5", out var md5)) return;
                var want = md5.GetString() ?? "";
                if (want.Length == 0 || Md5(mine) == want) return;
                Say(Loc.T("status.updating"));
                updFound = true;
                Bar.IsVisible = true;
                Bar.IsIndeterminate = true;
                PlayButton.IsEnabled = false;
                Directory.CreateDirectory(work);
                var zip = Path.Combine(work, "update.zip");
                var url = Str(info, "url") is { Length: > 0 } u ? u : "/Batla-mac.zip";
                await Download(Server + url, zip);
                // ditto -x -k extracts the zip archive into the work folder. A non-zero exit code
                // becomes an IOException.
                var ditto = Process.Start(new ProcessStartInfo("/usr/bin/ditto", new[] { "-x", "-k", zip, work }) { UseShellExecute = false })!;
                await ditto.WaitForExitAsync();
                if (ditto.ExitCode != 0) throw new IOException($"ditto вернул {ditto.ExitCode}");
                // Takes the first .app found at the top level of the extracted folder.
                var app = Directory.GetDirectories(work, "*.app").FirstOrDefault();
                var dll = app == null ? null : Path.Combine(app, "Contents", "MacOS", "BatlaLauncher.dll");
                // The extracted DLL must match the same hash the server announced; otherwise
                // nothing is replaced.
                if (dll == null || !File.Exists(dll) || Md5(dll) != want)
                {
                    Say(Loc.T("status.update.broken"));
                    updError = Loc.T("status.update.broken");
                    return;
                }
                // настройки (*.txt) переезжают в новую копию
                var oldDir = Path.GetDirectoryName(mine)!;
                var newDir = Path.GetDirectoryName(dll)!;
                foreach (var f in Directory.GetFiles(oldDir, "*.txt"))
                    File.Copy(f, Path.Combine(newDir, Path.GetFileName(f)), true);
                // The swap moves the current bundle aside first, then moves the new one into its
                // path. If the second move fails, the old bundle is moved back and the error goes
                // on to the outer catch.
                var old = MacOldPath(bundle);
                if (Directory.Exists(old)) Directory.Delete(old, true);
                Directory.Move(bundle, old);
                try { Directory.Move(app!, bundle); }
                catch { Directory.Move(old, bundle); throw; }
                // open -n starts a new instance even though this one is still running; this window
                // then closes.
                Process.Start(new ProcessStartInfo("/usr/bin/open", new[] { "-n", bundle }) { UseShellExecute = false });
                Close();
            }
            catch (Exception ex)
            {
                Say(Loc.T("status.update.failed", ex.Message));
                updError = ex.Message;
            }
            finally
            {
                // The work folder is removed on every outcome; on success the new .app has already
                // been moved out of it.
                try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
                Bar.IsVisible = false;
                PlayButton.IsEnabled = true;
            }
        }

        // Windows: новый exe качается рядом, старый уходит в .old, новый запускается
        async Task CheckWinUpdate(string self)
        {
            // Also used on non-Windows systems when the executable name matches and no .app bundle
            // is found, which is why the Unix file mode is copied below.
            var fresh = self + ".new";
            try
            {
                var info = JsonDocument.Parse(await Http.GetStringAsync(Server + "/launcher/version?os=win")).RootElement;
                var want = Str(info, "md5");
                // A reply that is not ok, has no hash, or matches the running binary ends the
                // check quietly.
                if (!Yes(info, "ok") || want.Length == 0 || Md5(self) == want) return;
                Say(Loc.T("status.updating"));
                updFound = true;
                Bar.IsVisible = true;
                Bar.IsIndeterminate = true;
                PlayButton.IsEnabled = false;
                await Download(Server + (Str(info, "url") is { Length: > 0 } u ? u : "/BatlaLauncher.exe"), fresh);
                if (Md5(fresh) != want)
                {
                    Say(Loc.T("status.update.broken"));
                    updError = Loc.T("status.update.broken");
                    return;
                }
                // Copies the current permissions so the new file stays executable.
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(fresh, File.GetUnixFileMode(self));
                // The running exe is renamed, not overwritten. The true flag replaces any .old
                // left over. If moving the new file fails, the rename is undone and the error
                // rethrown.
                File.Move(self, self + ".old", true);
                try { File.Move(fresh, self); }
                catch { File.Move(self + ".old", self); throw; }
                // Starts the new executable at the original path, then this window closes.
                Process.Start(new ProcessStartInfo(self) { UseShellExecute = false });
                Close();
            }
            catch (Exception ex)
            {
                Say(Loc.T("status.update.failed", ex.Message));
                updError = ex.Message;
            }
            finally
            {
                // After a successful swap the .new file no longer exists; File.Delete does not
                // throw for a missing file.
                try { File.Delete(fresh); } catch { }
                Bar.IsVisible = false;
                PlayButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// A macOS bundle takes precedence. When neither path applies, no check runs and updFound
        /// stays false.
        /// </summary>
        async Task CheckSelfUpdate()
        {
            updFound = false;
            updError = "";
            if (MacBundle is { } bundle) await CheckMacUpdate(bundle);
            else if (SelfPath is { } self) await CheckWinUpdate(self);
        }

        /// <summary>
        /// ResponseHeadersRead streams the body to disk without holding all of it in memory.
        /// EnsureSuccessStatusCode throws before the file is created, so a failed status leaves no
        /// file. An existing file is overwritten.
        /// </summary>
        static async Task Download(string url, string file)
        {
            using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            await using var fs = File.Create(file);
            await resp.Content.CopyToAsync(fs);
        }

        static string Md5(string file)
        {
            using var f = File.OpenRead(file);
            // Returns 32 lowercase hex characters. The callers compare with ==, so the server's
            // value matches only if it is lowercase too.
            return Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(f));
        }
    }
}

/*
 * Maps string keys to paired Russian and English interface texts and returns the one for the
 * current language. A single static dictionary holds each pair as a tuple. Both lookup methods
 * read the mutable Lang field on every call, so changing Lang affects only texts fetched
 * afterwards, and strings already shown keep their old language. The overload that takes arguments
 * translates first and then fills placeholders such as {0} with string.Format. The caller must
 * pass at least as many arguments as the chosen text uses, or Format throws. Entries use indexer
 * initialisers, so a repeated key would silently replace the earlier pair rather than fail.
 */
namespace BatlaLauncher;

// Все тексты лаунчера, на русском и на английском.

internal static class Loc
{
    // "0" — английский, любой другой код — русский.
    public static string Lang = "1";

    /// Текст на текущем языке. Нет перевода — сам ключ.
    public static string T(string key)
    {
        // TryGetValue does one exact, case-sensitive ordinal lookup, so a key must match its
        // entry's dots and letter case exactly. Only the exact value "0" selects the En half of
        // the tuple; any other value, including null or "en", yields Ru. For example, with Lang
        // "0" the key "prof.level" gives "Level {0}", and with Lang "1" it gives "Уровень {0}". An
        // unknown key such as "prof.xyz" comes back unchanged in either language, so a gap shows
        // the key rather than throwing. A null key, however, makes TryGetValue throw.
        return Words.TryGetValue(key, out var w) ? (Lang == "0" ? w.En : w.Ru) : key;
    }

    /// String.Format над переводом ключа.
    public static string T(string key, params object[] args) => string.Format(T(key), args);

    // Значение = (русский, английский).
    private static readonly System.Collections.Generic.Dictionary<string, (string Ru, string En)> Words = new()
    {
        ["title.version"] = ("Лаунчер {0}", "Launcher {0}"),

        // История боёв
        ["hist.title"]    = ("История боёв", "Match history"),
        ["hist.signin"]   = ("Войдите, чтобы увидеть свои бои.", "Sign in to see your matches."),
        ["hist.empty"]    = ("Боёв пока нет. История начинает записываться с первого доигранного боя.", "No matches yet. History starts with your first completed match."),
        ["hist.totals"]   = ("За последние бои", "Recent matches"),
        ["hist.games"]    = ("боёв", "matches"),
        ["hist.wins"]     = ("побед", "wins"),
        ["hist.kills"]    = ("убийств", "kills"),
        ["hist.deaths"]   = ("смертей", "deaths"),
        ["hist.damage"]   = ("урона", "damage"),
        ["hist.won"]      = ("победа", "win"),
        ["hist.lost"]     = ("поражение", "loss"),
        ["hist.failed"]   = ("Не вышло загрузить историю", "Could not load history"),
        ["hist.map"]      = ("Неизвестная карта", "Unknown map"),
        ["hist.mode"]     = ("Режим", "Mode"),
        ["hist.recent"]   = ("Последние бои", "Recent matches"),

        // Классы и время «назад»
        ["cls.soldier"]   = ("Солдат", "Soldier"),
        ["cls.scout"]     = ("Скаут", "Scout"),
        ["cls.tank"]      = ("Танк", "Tank"),
        ["ago.now"]       = ("только что", "just now"),
        ["ago.min"]       = ("мин назад", "min ago"),
        ["ago.hour"]      = ("ч назад", "h ago"),
        ["ago.day"]       = ("дн назад", "d ago"),
        ["ago.long"]      = ("давно", "long ago"),

        // Реферал
        ["inv.hint"]      = ("Позовите друга: он вводит ваш код у себя, и скрепки по {0} получают оба.", "Invite a friend: they enter your code and you both get {0} clips."),
        ["inv.count"]     = ("Приглашено: {0}", "Invited: {0}"),
        ["inv.host"]      = ("вас пригласил {0}", "invited by {0}"),
        ["inv.signin"]    = ("Войдите, чтобы увидеть свой код.", "Sign in to see your code."),
        ["inv.empty"]     = ("Введите код друга.", "Enter a friend's code."),
        ["inv.sending"]   = ("Отправляю…", "Sending…"),
        ["inv.failed"]    = ("Сервер не ответил.", "The server did not answer."),
        // Вход
        ["login.remember"]       = ("Запомнить меня", "Remember me"),
        ["login.remember.hint"]  = ("Пароль не сохраняется: лаунчер запомнит только пропуск на месяц.", "The password is not saved: the launcher keeps a month-long pass instead."),
        ["login.auto"]           = ("Вхожу как {0}…", "Signing in as {0}…"),

        // Вход через браузер
        ["login.browser"]        = ("Войти через браузер", "Sign in with browser"),
        ["login.browser.cancel"] = ("Отменить вход через браузер", "Cancel browser sign-in"),
        ["login.browser.wait"]   = ("Подтвердите вход на открывшейся странице.", "Confirm the sign-in on the page that opened."),
        ["login.browser.status"] = ("Жду ответа из браузера…", "Waiting for the browser…"),

        ["adm.refused"]          = ("Сервер отказал.", "The server refused."),

        ["hist.dmgshort"] = ("урон", "damage"), ["hist.score"] = ("очки", "score"),

        // Аватарка
        ["ava.title"]   = ("Аватарка", "Avatar"),
        ["ava.hint"]    = ("Та же, что на сайте и в игре. Обрежется квадратом по центру.", "The same one as on the site and in game. It will be cropped to a centred square."),
        ["ava.pick"]    = ("Выбрать файл", "Choose a file"),
        ["ava.kind"]    = ("Картинки", "Images"),
        ["ava.drop"]    = ("Убрать", "Remove"),
        ["ava.big"]     = ("Файл больше четырёх мегабайт.", "The file is over four megabytes."),
        ["ava.sending"] = ("Отправляю…", "Uploading…"),
        ["ava.done"]    = ("Аватарка обновлена.", "Avatar updated."),
        ["ava.dropped"] = ("Аватарка убрана.", "Avatar removed."),

        // Установка
        ["install.start"] = ("Готовлю загрузку… {0}", "Preparing download… {0}"),
        ["install.file"]  = ("Качаю {0} — {1}", "Downloading {0} — {1}"),

        // Промокод из профиля — открывает кейс
        ["promo.title"] = ("Промокод", "Promo code"),
        ["promo.hint"]  = ("Введите код — откроется кейс. Приз заберёте в игре, в окне подарков.", "Enter a code to open a case. Claim the prize in game, in the presents window."),
        ["promo.open"]  = ("Применить", "Apply"),
        ["promo.empty"] = ("Введите код.", "Enter a code."),

        // Боковое меню
        ["nav.play"]     = ("Играть", "Play"),
        ["nav.news"]     = ("Новости", "News"),
        ["nav.shop"]     = ("Магазин", "Store"),
        ["nav.ach"]      = ("Ачивки", "Achievements"),
        ["nav.settings"] = ("Настройки", "Settings"),
        ["nav.profile"]  = ("Профиль", "Profile"),
        ["nav.soon"]     = ("", ""),

        // Профиль
        ["prof.level"]      = ("Уровень {0}", "Level {0}"),
        ["prof.exp"]        = ("{0} до следующего уровня", "{0} to the next level"),
        ["prof.maxlevel"]   = ("Наивысший уровень", "Maximum level"),
        ["prof.wallet"]     = ("Счета", "Balance"),
        ["prof.diamond"]    = ("Скрепки", "Clips"),
        ["prof.gold"]       = ("Золото", "Gold"),
        ["prof.battle"]     = ("В боях", "In battle"),
        ["prof.kills"]      = ("Убийств", "Kills"),
        ["prof.deaths"]     = ("Смертей", "Deaths"),
        ["prof.games"]      = ("Боёв", "Battles"),
        ["prof.kd"]         = ("Убийств за смерть", "Kills per death"),
        ["prof.stuff"]      = ("Имущество", "Inventory"),
        ["prof.devices"]    = ("Деталей", "Parts"),
        ["prof.weapons"]    = ("Оружия", "Weapons"),
        ["prof.cosmetics"]  = ("Скинов и смайлов", "Skins and smiles"),
        ["prof.premium"]    = ("Премиум-бонусов", "Premium perks"),
        ["prof.since"]      = ("С нами с {0}", "With us since {0}"),

        // Обновление
        ["upd.title"]   = ("Лаунчер", "Launcher"),
        ["upd.version"] = ("Версия {0}", "Version {0}"),
        ["upd.button"]  = ("Проверить обновления", "Check for updates"),
        ["upd.checking"]= ("Проверяю…", "Checking…"),
        ["upd.latest"]  = ("Установлена последняя версия — {0}.", "You have the latest version — {0}."),
        ["upd.failed"]  = ("Не вышло проверить: {0}", "Could not check: {0}"),
        ["upd.dev"]     = ("Проверка работает только в установленном лаунчере.", "Updates are checked only in the installed launcher."),

        // Профиль — строки и плашки
        ["prof.expof"]      = ("{0} / {1} опыта", "{0} / {1} XP"),
        ["prof.ref"]        = ("Реферальный код", "Referral code"),
        ["prof.refhint"]    = ("Пригласи друзей и получай бонусы!", "Invite friends and get bonuses!"),
        ["prof.avachange"]  = ("Сменить аватарку", "Change avatar"),
        ["prof.friendcode"] = ("Код друга", "Friend's code"),
        ["prof.friendhint"] = ("Вводится один раз. Скрепки получите вы и тот, кто пригласил.", "Entered once. Both you and your friend get clips."),
        ["hist.done"]       = ("завершён", "finished"),
        ["hist.live"]       = ("в игре", "in game"),
        ["hist.livefor"]    = ("идёт {0} мин", "{0} min in"),
        ["hist.now"]        = ("сейчас", "now"),
        ["news.patch"]      = ("Патчноут", "Patch notes"),
        ["prof.t.clips"]    = ("Скрепки", "Clips"),
        ["prof.t.gold"]     = ("Золотые скрепки", "Gold clips"),
        ["prof.t.kills"]    = ("Убийства", "Kills"),
        ["prof.t.deaths"]   = ("Смерти", "Deaths"),
        ["prof.t.games"]    = ("Боёв", "Battles"),
        ["prof.t.items"]    = ("Предметов в инвентаре", "Items owned"),
        ["hist.all"]        = ("Смотреть всю историю", "See full history"),
        ["hist.hide"]       = ("Скрыть историю", "Hide history"),
        ["hist.onmap"]      = ("Карта: {0}", "Map: {0}"),

        // Общая статистика
        ["stat.title"]     = ("Общая статистика", "Overall stats"),
        ["stat.empty"]     = ("Твои победы впереди!", "Your victories are ahead!"),
        ["stat.emptyhint"] = ("Сыграй первый бой — здесь появится статистика.", "Play your first match and stats will appear here."),
        ["stat.wins"]      = ("побед", "wins"),
        ["stat.kd"]        = ("Убийств за смерть", "Kills per death"),
        ["stat.avg"]       = ("Убийств за бой", "Kills per match"),
        ["stat.dmg"]       = ("Урон", "Damage"),
        ["stat.record"]    = ("Побед из боёв", "Wins of matches"),

        // Аккаунт
        ["user.signin"]   = ("Войти в аккаунт", "Sign in"),
        ["user.account"]  = ("uid: {0}", "uid: {0}"),
        ["user.logout"]   = ("Выйти", "Sign out"),
        ["user.logout.tip"] = ("Аккаунт", "Account"),

        // Плашка ЗБТ
        ["login.badge"] = ("ЗБТ", "Beta"),

        // Вход
        ["login.title"]    = ("Вход в игру", "Sign in"),
        ["login.hint"]     = ("Логин и пароль — те же, что на сайте. Аккаунта нет — заведите его там.", "Same login and password as on the site. No account? Create one there."),
        ["login.login"]    = ("Логин", "Login"),
        ["login.password"] = ("Пароль", "Password"),
        ["login.empty"]    = ("Введите логин и пароль.", "Enter your login and password."),
        ["login.progress"] = ("Вход…", "Signing in…"),
        ["login.hello"]    = ("Здравствуйте, {0}. Можно играть.", "Welcome, {0}. Ready to play."),

        // Кнопка
        ["btn.signin"] = ("ВОЙТИ", "SIGN IN"),
        ["btn.play"]   = ("ИГРАТЬ", "PLAY"),
        ["btn.playing"]= ("ИГРА ИДЁТ", "RUNNING"),

        // Ход запуска
        ["status.ready"]        = ("Готов к запуску", "Ready to launch"),
        ["status.checking"]     = ("Проверяю файлы игры…", "Checking game files…"),
        ["status.updated"]      = ("Обновлено файлов: {0}. Запускаю…", "Files updated: {0}. Launching…"),
        ["status.fresh"]        = ("Файлы игры актуальны. Запускаю…", "Game files are up to date. Launching…"),
        ["status.started"]      = ("Игра запущена. Закройте её, чтобы запустить снова.", "Game started. Close it to launch again."),
        ["status.closed"]       = ("Игра закрыта.", "Game closed."),
        ["status.running"]      = ("Игра уже запущена.", "The game is already running."),
        ["status.updating"]     = ("Обновляю лаунчер…", "Updating the launcher…"),
        ["status.update.broken"]= ("Обновление скачалось повреждённым, работаю в прежней версии.", "The update download was corrupted; staying on the current version."),
        ["status.update.failed"]= ("Не удалось обновить лаунчер: {0}", "Could not update the launcher: {0}"),
        ["server.unchecked"]    = ("Сервер {0} · не проверен", "Server {0} · not checked"),
        ["server.online"]       = ("Сервер {0} · на связи", "Server {0} · online"),

        ["download"]            = ("Скачиваю {0}…", "Downloading {0}…"),
        ["download.broken"]     = ("{0} скачался повреждённым", "{0} was downloaded corrupted"),
        ["game.missing"]        = ("Не нашёл {0}. Положите лаунчер в папку с игрой или укажите её в файле game.txt рядом с ним. Искал от: {1}",
                                   "Could not find {0}. Put the launcher in the game folder, or point to it in game.txt next to the launcher. Searched from: {1}"),
        ["wine.missing"]        = ("Не найден wine64. Установите его: brew install --cask wine-stable", "wine64 not found. Install it: brew install --cask wine-stable"),

        // Новости с сайта
        ["news.title"]   = ("Новости", "News"),
        ["news.refresh"] = ("Обновить", "Refresh"),
        ["refresh.busy"] = ("Обновляю…", "Refreshing…"),
        ["news.empty"]   = ("Новостей пока нет.", "No news yet."),
        ["news.failed"]  = ("Не удалось загрузить новости: {0}", "Could not load the news: {0}"),
        ["news.whatsnew"]= ("Что нового", "What's new"),
        ["feat.title"]   = ("Батла", "Batla"),
        ["feat.body"]    = ("Здесь появится главная новость — её ставят в админке.", "The featured story goes here — it is set in the admin panel."),

        // Настройки
        ["set.graphics"]  = ("Графика", "Graphics"),
        ["set.graphics.hint"] = ("Применится при следующем запуске игры.", "Applies the next time the game starts."),
        ["set.quality"]   = ("Качество", "Quality"),
        ["set.quality.low"] = ("Низкое", "Low"),
        ["set.quality.mid"] = ("Среднее", "Medium"),
        ["set.quality.high"]= ("Высокое", "High"),
        ["set.lang"]      = ("Язык", "Language"),
        ["set.lang.hint"] = ("Меняется и в лаунчере, и в игре. В игре — со следующего входа.", "Changes both the launcher and the game. In the game — from the next sign-in."),

        // Окно
        ["set.windowed"]   = ("Запустить в окне", "Windowed mode"),
        ["set.windowed.hint"] = ("Выключено — игра занимает весь экран, как обычно. Включите, если нужно переключаться между игрой и другими окнами.", "Off — the game takes the whole screen, as usual. Turn it on if you need to switch between the game and other windows."),
        ["set.size"]       = ("Размер окна", "Window size"),
        ["set.size.hint"]  = ("Если система такого размера не поддерживает, игра развернётся на весь экран — тогда выберите размер в её собственных настройках.", "If the system does not support that size, the game will go full screen — then pick a size in its own settings."),

        // Смена пароля
        ["acc.password"]        = ("Пароль", "Password"),
        ["acc.password.hint"]   = ("Тот же пароль, что на сайте.", "The same password as on the site."),
        ["acc.password.locked"] = ("Сначала войдите — без этого сменить пароль нельзя.", "Sign in first — you cannot change the password otherwise."),
        ["acc.current"]         = ("Текущий", "Current"),
        ["acc.new"]             = ("Новый", "New"),
        ["acc.change"]          = ("Сменить пароль", "Change password"),
        ["acc.change.bad"]      = ("Введите текущий пароль и новый — от шести символов.", "Enter the current password and a new one — six characters or more."),
        ["acc.change.ok"]       = ("Пароль изменён. В следующий раз входите новым.", "Password changed. Use the new one next time."),
        ["acc.change.failed"]   = ("Не удалось сменить пароль.", "Could not change the password."),
        ["acc.noreply"]         = ("Сервер не ответил: {0}", "The server did not respond: {0}"),

        // Ачивки
        ["ach.title"]    = ("Ачивки", "Achievements"),
        ["ach.done"]     = ("Все ступени взяты", "All tiers taken"),
        ["ach.signin"]   = ("Сначала войдите в аккаунт.", "Sign in to your account first."),
        ["ach.refused"]  = ("Сервер отказал.", "The server refused."),
        ["ach.failed"]   = ("Не удалось загрузить: {0}", "Could not load: {0}"),

        // Составные отдельными кусками
        ["login.failed"]     = ("Не удалось войти", "Sign-in failed"),
        ["download.safe"]    = ("Файлы игры не тронуты, попробуйте ещё раз.", "Game files are untouched; try again."),
        ["download.size"]    = ("{0} скачался повреждённым ({1} байт вместо {2}). ", "{0} was downloaded corrupted ({1} bytes instead of {2}). "),
        ["ach.failed.short"] = ("Не удалось загрузить.", "Could not load."),
        // Названия классов
        ["class.1.gen"]      = ("солдата", "Soldier"),
        ["class.2.gen"]      = ("скаута", "Scout"),
        ["class.3.gen"]      = ("танка", "Tank"),
        ["download.safe2"]   = ("{0} скачался повреждённым ({1} байт вместо {2}). Файлы игры не тронуты, попробуйте ещё раз.", "{0} was downloaded corrupted ({1} bytes instead of {2}). Game files are untouched; try again."),
        ["class.1"]          = ("Солдат", "Soldier"),
        ["class.2"]          = ("Скаут", "Scout"),
        ["class.3"]          = ("Танк", "Tank"),
    };
}

/*
 * Keeps the language choice in a BepInEx config entry and turns English menu strings into Russian
 * through T, which tries an exact match in Ru, then a match on the trimmed text, then a pass that
 * swaps every known phrase inside the string. Results are cached per input string, and the cache
 * is emptied whenever the language changes. UI texts registered with Track keep their English
 * source, so Set can rewrite each of them in the new language. Set and EnsureFont give the shared
 * menu font a Cyrillic-capable fallback so Russian output is not drawn as missing glyphs. Bind
 * must run first; until then every lookup stays English.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;

namespace LorraRo
{
    // ---------------------------------------------------------------------
    // Simple EN / RU switch for LorraRo's own menu text.
    //
    // English is the source language and never changes. Russian comes in two parts:
    //  - Ru: whole labels and texts, matched exactly (or after trimming).
    //  - RuPhrases: pieces of text built with string concatenation, swapped in place together with the longer Ru entries, longest first.
    //
    // TextMeshPro fonts may have no Cyrillic, so the menu font gets a fallback added the first time Russian is shown.
    // ---------------------------------------------------------------------
    internal static class YuLang
    {
        /// <summary>
        /// Language codes in menu order; a code's index here is also the index of its display name
        /// in Names, so the two arrays must stay the same length and in the same order.
        /// </summary>
        internal static readonly string[] Codes = { "en", "ru" };
        /// <summary>
        /// Display names shown for the codes in Codes, matched by index, so CurrentName can look a
        /// name up from a stored code.
        /// </summary>
        internal static readonly string[] Names = { "English", "Русский" };
        /// <summary>
        /// Config entry that holds the current code; it stays null until Bind runs, and IsEnglish
        /// and CurrentName both treat null as English.
        /// </summary>
        internal static ConfigEntry<string> Language;

        /// <summary>
        /// Maps each original input string to the text T produced for it under the current
        /// language, including inputs that matched nothing and came back unchanged; it is emptied
        /// on every language switch and whenever it grows past its size bound.
        /// </summary>
        static readonly Dictionary<string, string> _cache = new Dictionary<string, string>();
        /// <summary>
        /// Phrase table for the in-place pass, built on the first lookup that reaches that pass and
        /// then reused; it is never rebuilt, because both source dictionaries are fixed at type
        /// initialisation and nothing here adds to them.
        /// </summary>
        static List<KeyValuePair<string, string>> _phrases;
        /// <summary>
        /// Each tracked text component mapped to its English source text, so Set can recompute the
        /// shown text from English instead of translating an already translated string.
        /// </summary>
        static readonly Dictionary<TextMeshProUGUI, string> _sources = new Dictionary<TextMeshProUGUI, string>();
        /// <summary>
        /// Set once the font check has finished, whether a fallback was added, the font already had
        /// the letters, or the attempt failed, so the asset search and font creation run at most
        /// once per session.
        /// </summary>
        static bool _fontDone;

        // --- the short version: whole English phrases, longest match wins ---
        static readonly Dictionary<string, string> RuPhrases = new Dictionary<string, string>
        {
            { "Your head is in the extraction point!", "Твоя голова в точке выгрузки!" },
            { "You'll be revived when it's completed. Stay inside.", "Тебя возродят, когда её завершат. Не выходи." },
            { "No unfinished extraction points left.", "Незавершённых точек выгрузки не осталось." },
            { "Can't revive this level - you'll be back next level.", "На этом уровне не возродиться - вернёшься на следующем." },
            { "Walk your head inside to get revived (hold Jump to hop)", "Заведи голову внутрь, чтобы возродиться (держи Прыжок)" },
            { "BEHIND YOU", "СЗАДИ" },
            { "AHEAD-RIGHT", "ВПЕРЁД-НАПРАВО" },
            { "AHEAD-LEFT", "ВПЕРЁД-НАЛЕВО" },
            { "AHEAD", "ВПЕРЁД" },
            { "RIGHT", "НАПРАВО" },
            { "LEFT", "НАЛЕВО" },
            { "Extraction (open)", "Выгрузка (открыта)" },
            { "Extraction", "Выгрузка" },
            { "(upstairs)", "(этажом выше)" },
            { "(downstairs)", "(этажом ниже)" },
            { "Nearest extraction: ", "Ближайшая выгрузка: " },
            { "Active: ", "Активно: " },
            { "Room: ", "Комната: " },
            { "Slots: ", "Слотов: " },
            { "Stamina: ", "Выносливость: " },
            { "Alive: ", "Живы: " },
            { "Dead: ", "Мертвы: " },
            { "Bonus: +", "Бонус: +" },
            { "HP: ", "ХП: " },
            { "Valuables marked: ", "Отмечено ценностей: " },
            { "Tagged monsters: ", "Монстров с метками: " },
            { "Controlling ", "Управление: " },
            { "Watching (can't walk this one) ", "Наблюдение (этим нельзя ходить) " },
            { "Watching ", "Наблюдение: " },
            { "Teleported to ", "Телепорт: " },
            { "Ready - press ", "Готово - нажми " },
            { " in game", " в игре" },
            { "Press ", "Нажми " },
            { " to close", ", чтобы закрыть" },
            { " to let go", ", чтобы отпустить" },
            { " = back", " = назад" },
            { " = drop body", " = бросить тело" },
            { " = take body, ", " = взять тело, " },
            { " = let go.", " = отпустить." },
            { " = let go", " = отпустить" },
            { " = next, ", " = следующий, " },
            { "Key: ", "Клавиша: " },
            { "Set: ", "Выбрано: " },
            { "Position: ", "Позиция: " },
            { "Body key: ", "Клавиша тела: " },
            { " (change in yu.lorraro.cfg)", " (меняется в yu.lorraro.cfg)" },
            { " (while flying) - fly around with your character.", " (во время полёта) - лететь вместе с персонажем." },
            { "(change in yu.lorraro.cfg). WASD move, Space/E up, Ctrl/Q down, Shift fast, wheel = speed.", "(меняется в yu.lorraro.cfg). WASD - движение, Space/E - вверх, Ctrl/Q - вниз, Shift - быстрее, колесо = скорость." },
            { " monster(s) on the map", " монстр(ов) на карте" },
            { " Meltafen map(s) installed", " карт(ы) Meltafen установлено" },
            { "Took over from: ", "Заменил: " },
            { " left the lobby", " покинул лобби" },
            { " patches off", " патчей выключено" },
            // 250-players checklist
            { "(its Max Players switched off)", "(его лимит игроков выключен)" },
            { "Capped at ", "Ограничено до " },
            { " by R.E.P.O.'s Photon servers.", " серверами Photon в R.E.P.O." },
            { "MORE THAN ", "БОЛЬШЕ " },
            { " PLAYERS WON'T WORK (YET)", " ИГРОКОВ НЕ ЗАРАБОТАЕТ (ПОКА)" },
            { "R.E.P.O. multiplayer runs on Photon servers, and the game's Photon app only allows ", "Мультиплеер R.E.P.O. работает на серверах Photon, и приложение игры в Photon разрешает только " },
            { " players per room. ", " игроков в комнате. " },
            { "Your lobby will be capped at ", "Твоё лобби будет ограничено до " },
            { " players.", " игроков." },
            { "More than ", "Больше " },
            { " players can only work if:", " игроков заработает, только если:" },
            { "Public lobby on your save: ", "Публичное лобби на твоём сохранении: " },
            { "Public lobby will load: ", "Публичное лобби загрузит: " },
            { "Public lobby: ", "Публичное лобби: " },
            { "Pranks for ", "Приколы для " },
            { "Host Prank:", "Прикол хоста:" },
            { "Podstava:", "Подстава:" },
            { "Played \"", "Проиграно \"" },
            { "TEST (only you): \"", "ТЕСТ (только ты): \"" },
            { "BANG! Huntsman shot next to ", "БАХ! Выстрел Охотника рядом с " },
            { " flashed behind ", " мелькнул за спиной у " },
            { " next to you", " рядом с тобой" },
            { " next to ", " рядом с " },
            { "KILLED BY ", "УБИТ: " },
            { "dmg   from                     before death   HP", "урон  от чего                  до смерти      ХП" },
            { " damage in ", " урона за " },
            { " killed ", " убил " },
            { "was revived", "воскрешён" },
            { "picked up", "подобрал" },
            { "was destroyed", "уничтожен" },
            { "died", "умер" },
            { "killed", "убит" },
            { " (away)", " (далеко)" },
            { "Best ", "Рекорд " },
            { "level ", "уровень " },
            { " of ", " из " },
            { "(immune)", "(иммунитет)" },
            { "the taxman will never know", "налоговая никогда не узнает" },
            { "Tax Evasion: +$", "Уклонение от налогов: +$" },
            { "extracted -> you get", "вывезено -> ты получаешь" },
            { "Slots 4+ need the host to run Extra Slots too", "Для слотов 4+ хосту тоже нужен Extra Slots" },
            { "(slots 4+ need the host to run Extra Slots too)", "(для слотов 4+ хосту тоже нужен Extra Slots)" },
            { "FLYING WITH BODY", "ПОЛЁТ С ТЕЛОМ" },
            { "FLYING", "ПОЛЁТ" },
            { "CONTROLLING", "УПРАВЛЕНИЕ" },
            { "WATCHING", "НАБЛЮДЕНИЕ" },
            { "GOGGLES ON", "ОЧКИ НАДЕТЫ" },
            { "HUNTING", "ОХОТИТСЯ" },
            { "STUNNED", "ОГЛУШЁН" },
            { "searching", "ищет" },
            { "Battery: ", "Батарея: " },
            { "Extra jumps: ", "Доп. прыжков: " },
        };

        // --- the long version: whole labels and texts of the menu ---
        static readonly Dictionary<string, string> Ru = new Dictionary<string, string>
        {
            // Menu buttons / cards
            { "SMALL MODS", "МАЛЕНЬКИЕ МОДЫ" },
            { "MEDIUM MODS", "СРЕДНИЕ МОДЫ" },
            { "BIG MODS", "БОЛЬШИЕ МОДЫ" },
            { "Quick features built into LorraRo.", "Быстрые функции, встроенные в LorraRo." },
            { "Content packs (100 MB - 1 GB): new monsters, items, sound packs...", "Наборы контента (100 МБ - 1 ГБ): новые монстры, предметы, звуки..." },
            { "Big content packs (up to 3 GB): new maps, game modes with their own world...", "Большие наборы (до 3 ГБ): новые карты, режимы со своим миром..." },
            { "\nNothing installed here yet - coming soon.</color>", "\nЗдесь пока ничего не установлено - скоро будет.</color>" },
            { "<color=#777777>by Meltafen</color>", "<color=#777777>от Meltafen</color>" },
            // Section descriptions
            { "<b><color=#5dff7a>ANY LOBBY</color></b>", "<b><color=#5dff7a>ЛЮБОЕ ЛОББИ</color></b>" },
            { "<b><color=#ff9a1f>HOST ONLY</color></b>", "<b><color=#ff9a1f>ТОЛЬКО ХОСТ</color></b>" },
            { "<color=#7CFC00>You are the HOST</color>", "<color=#7CFC00>Ты ХОСТ</color>" },
            { "<color=#ffb347>You are a CLIENT</color>", "<color=#ffb347>Ты КЛИЕНТ</color>" },
            { "Main menu / singleplayer", "Главное меню / одиночная игра" },
            { "<color=#ff9a1f><b>This module is OFF</b> - tick the box on the left to turn it on.</color>", "<color=#ff9a1f><b>Модуль ВЫКЛЮЧЕН</b> - поставь галочку слева, чтобы включить.</color>" },
            { "<color=#888888>(nothing here right now)</color>", "<color=#888888>(сейчас здесь пусто)</color>" },
            { "<color=#5dff7a>Works everywhere, even in someone else's lobby.</color>", "<color=#5dff7a>Работает везде, даже в чужом лобби.</color>" },
            { "<color=#ff9a1f>Works only when YOU are the host.</color>", "<color=#ff9a1f>Работает, только когда ТЫ хост.</color>" },
            { "<color=#ff9a1f>Turn the module ON or the pick below does nothing.</color>", "<color=#ff9a1f>Включи модуль, иначе выбор ниже ничего не делает.</color>" },
            { "<color=#ffb347>You are not the host - only the host's setting counts.</color>", "<color=#ffb347>Ты не хост - считается только настройка хоста.</color>" },
            { "<color=#ff9a1f>You are not the host - only the host's bonus counts.</color>", "<color=#ff9a1f>Ты не хост - считается только бонус хоста.</color>" },
            // Row labels (text left of a button/toggle)
            { "ON", "ВКЛ" },
            { "OFF", "ВЫКЛ" },
            { "OK", "OK" },
            { "Enabled", "Включено" },
            { "Open", "Открыть" },
            { "Is this menu section open?", "Открыт ли этот раздел меню?" },
            { "settings ", "настройки " },
            { "click and type...", "нажми и пиши..." },
            { "Reset to normal", "Сбросить" },
            // Module: Bigger Lobby
            { "Bigger Lobby", "Большое лобби" },
            { "More players in your lobby.", "Больше игроков в твоём лобби." },
            { "Raises the max player count of lobbies you host (vanilla: 6). Friends join without the mod.", "Поднимает лимит игроков в твоих лобби (в игре: 6). Друзья заходят без мода." },
            { "Sets how many players can join lobbies you host (vanilla: 6).", "Сколько игроков может зайти в твоё лобби (в игре: 6)." },
            { "Players who join don't need the mod.", "Заходящим игрокам мод не нужен." },
            { "Changes apply instantly, even with the lobby open.", "Изменения применяются сразу, даже в открытом лобби." },
            { "Switches off other \"more players\" mods so they don't fight.", "Отключает другие моды \"больше игроков\", чтобы не конфликтовали." },
            { "Real max right now is 20: R.E.P.O.'s servers refuse bigger rooms. Above 20 you get a warning and it's capped.", "Реальный максимум сейчас 20: серверы R.E.P.O. не дают больше. Выше 20 будет предупреждение и ограничение." },
            { "Max players", "Макс. игроков" },
            { "Max players in lobbies you host. Above 20 is capped by R.E.P.O.'s Photon servers.", "Макс. игроков в твоих лобби. Выше 20 ограничивают серверы Photon в R.E.P.O." },
            { "Applies instantly, even in an open lobby.", "Применяется сразу, даже в открытом лобби." },
            { "That limit lives on Photon's servers, not in the game, so no mod can get around it.\n\n", "Этот лимит живёт на серверах Photon, а не в игре, так что ни один мод его не обойдёт.\n\n" },
            { "  - semiwork (the R.E.P.O. devs) raise the room limit of the game's Photon app, or\n", "  - semiwork (разработчики R.E.P.O.) поднимут лимит комнат в приложении Photon, или\n" },
            { "  - the game adds support for your own / dedicated servers.\n\n", "  - в игре появятся свои / выделенные серверы.\n\n" },
            { "Want bigger lobbies? Tell the devs! LorraRo already supports up to 250 and will use it the moment they allow it.", "Хочешь лобби больше? Напиши разработчикам! LorraRo уже поддерживает до 250 и включит это, как только разрешат." },
            { "more players", "больше игроков" },

            // Module: Compass Radar
            { "Compass", "Компас" },
            { "Compass Radar", "Компас-радар" },
            { "A mini radar of what's in front of you.", "Мини-радар того, что впереди." },
            { "Half-compass at the bottom of the screen showing what's in front of you: monsters (red), teammates (blue), dead teammates' heads (grey), extraction points (green), truck (blinking green).", "Полукомпас внизу экрана показывает, что впереди: монстры (красные), союзники (синие), головы мёртвых союзников (серые), точки выноса (зелёные), грузовик (мигает зелёным)." },
            { "Half-compass at the bottom of the screen, like holding a compass in your hand.", "Полукомпас внизу экрана, будто держишь компас в руке." },
            { "Red = monsters, blue = teammates, grey = dead teammates' heads, blinking green ring + dot = the truck.", "Красные = монстры, синие = союзники, серые = головы мёртвых, мигающее зелёное кольцо + точка = грузовик." },
            { "Extraction points: solid green = not opened yet, blinking green ring = opened, dim ring = finished.", "Точки выноса: сплошной зелёный = ещё не открыта, мигающее кольцо = открыта, тусклое кольцо = готова." },
            { "^ / v next to a dot = it's on a floor above / below you.", "^ / v рядом с точкой = этаж выше / ниже тебя." },
            { "Things further than \"Range\" sit on the rim.", "То, что дальше \"Дальности\", стоит на краю." },
            { "<color=#ffd23f>Crashes / impacts</color>", "<color=#ffd23f>Удары / столкновения</color>" },
            { "<color=#4aff6a>Extraction points</color>", "<color=#4aff6a>Точки выноса</color>" },
            { "<color=#4aff6a>Truck (blinking)</color>", "<color=#4aff6a>Грузовик (мигает)</color>" },
            { "<color=#b0b0b0>Dead teammates' heads</color>", "<color=#b0b0b0>Головы мёртвых союзников</color>" },
            { "Teammates", "Союзники" },
            { "Range", "Дальность" },
            { "Size", "Размер" },
            { "Height from bottom", "Высота от низа" },
            { "Ring size", "Размер кольца" },

            // Module: Meltafen Levels
            { "Meltafen Levels", "Карты Meltafen" },
            { "Custom LorraRo maps + force them for testing.", "Свои карты LorraRo + принудительный выбор для тестов." },
            { "Support for LorraRo custom maps (like the Japan test level). Host can force the next level to be a Meltafen map.", "Поддержка своих карт LorraRo (например, японского тестового уровня). Хост может сделать следующий уровень картой Meltafen." },
            { "Needs a Meltafen map pack installed (everyone in the lobby needs it too).", "Нужен установленный набор карт Meltafen (у всех в лобби тоже)." },
            { "Missing parts (truck room, doors, extraction rooms, music) are taken from a normal level.", "Недостающее (комната грузовика, двери, точки выноса, музыка) берётся из обычного уровня." },
            { "Force Meltafen map on every new level (host)", "Всегда карта Meltafen на новом уровне (хост)" },
            { "Force Meltafen map: every new level will be a Meltafen map instead of a random one.", "Принудительно: каждый новый уровень будет картой Meltafen вместо случайной." },
            { "No Meltafen maps installed", "Карты Meltafen не установлены" },

            // Module: Dead Players List
            { "Dead Players List", "Список мёртвых" },
            { "See who is dead.", "Видно, кто мёртв." },
            { "Bottom-right list of dead teammates with \"Dead: X/Y\".", "Список мёртвых союзников справа внизу с \"Мертвы: X/Y\"." },
            { "Bottom-right list of who is dead. Players who leave aren't counted as dead: you get a \"left the lobby\" notice instead.", "Список мёртвых справа внизу. Вышедшие не считаются мёртвыми: вместо этого будет \"покинул лобби\"." },
            { "Players who LEAVE aren't counted as dead - you get a \"[name] left the lobby\" notice instead.", "ВЫШЕДШИЕ не считаются мёртвыми - вместо этого будет \"[имя] покинул лобби\"." },
            { "Replaces the ListDeadPlayers mod if you have it.", "Заменяет мод ListDeadPlayers, если он стоит." },
            { "\"Left the lobby\" notices", "Уведомления \"покинул лобби\"" },
            { "(nobody alive)", "(никого в живых)" },
            { "<name> left the lobby", "<name> покинул лобби" },
            { "Test notice", "Тест уведомления" },
            { "Position", "Позиция" },
            { "Bottom-left", "Слева внизу" },
            { "Top-left", "Слева вверху" },
            { "Top-center", "Сверху по центру" },
            { "bottom-left", "слева внизу" },
            { "top-left", "слева вверху" },
            { "top-center", "сверху по центру" },

            // Module: Death Recap
            { "Death Recap", "Разбор смерти" },
            { "Find out what killed you.", "Узнай, что тебя убило." },
            { "After you die, a panel shows what killed you, every hit before it and how fast it went.", "После смерти панель покажет, что тебя убило, все удары до этого и как быстро всё случилось." },
            { "When you die, a panel on the left shows: KILLED BY ..., then every hit you took in the last 20 seconds.", "Когда умираешь, слева появляется панель: УБИТ ..., затем каждый удар за последние 20 секунд." },
            { "Each line: damage, what hit you (monster name, item, fall...), how long before death, and your HP after it.", "Каждая строка: урон, чем ударило (монстр, предмет, падение...), за сколько до смерти и твоё ХП после." },
            { "At the bottom: total damage and how many seconds it took.", "Внизу: весь урон и за сколько секунд." },
            { "Closes by itself after a while, when you're revived,", "Закрывается сама через время, когда тебя воскресят," },
            { "Close recap", "Закрыть разбор" },
            { "Show last recap again", "Показать последний разбор" },
            { "show again", "показать снова" },
            { "<color=#aaaaaa>No hits recorded.</color>\n", "<color=#aaaaaa>Ударов не записано.</color>\n" },
            { "fall / impact", "падение / удар" },
            { "Unknown", "Неизвестно" },
            { "Someone", "Кто-то" },

            // Module: Extra Slots
            { "Extra Slots", "Доп. слоты" },
            { "5 inventory slots instead of 3.", "5 слотов инвентаря вместо 3." },
            { "More inventory slots: 5 instead of 3 (or up to 6). Keys 4, 5, 6.", "Больше слотов инвентаря: 5 вместо 3 (или до 6). Клавиши 4, 5, 6." },
            { "Adds slots next to your normal 3, keys 4 / 5 / 6 (change them in settings).", "Добавляет слоты рядом с обычными тремя, клавиши 4 / 5 / 6 (меняются в настройках)." },
            { "The host decides if an item may go into a slot: in your own lobby (or a host with LorraRo + Extra Slots) all slots work.", "Класть ли предмет в слот, решает хост: в твоём лобби (или у хоста с LorraRo + Доп. слоты) работают все слоты." },
            { "With a host without it, only the normal 3 slots accept items.", "У хоста без этого работают только обычные 3 слота." },
            { "Turn off other 'more slots' mods (like ExtraSlots by RevanTeam) so they don't fight.", "Выключи другие моды на слоты (например ExtraSlots от RevanTeam), чтобы не конфликтовали." },
            { "Slots", "Слоты" },
            { "New slot count applies from the next level.", "Новое число слотов - со следующего уровня." },

            // Module: Free Cam
            { "Free Cam", "Свободная камера" },
            { "Fly around the map with a free camera.", "Летай по карте свободной камерой." },
            { "Press the key (F) to fly a free camera around the map, alive or dead. Press it again to go back. WASD move, Space/E up, Ctrl/Q down, Shift fast, scroll = speed.", "Нажми клавишу (F), чтобы летать камерой по карте, живым или мёртвым. Нажми снова, чтобы вернуться. WASD - движение, Space/E - вверх, Ctrl/Q - вниз, Shift - быстрее, колесо = скорость." },
            { "Press F (alive or dead) to start flying, press F again to go back to your body / spectating.", "Нажми F (живым или мёртвым), чтобы взлететь, ещё раз F - вернуться в тело / к наблюдению." },
            { "WASD = move, Space/E = up, Ctrl/Q = down, Shift = fast, mouse wheel = speed.", "WASD = движение, Space/E = вверх, Ctrl/Q = вниз, Shift = быстро, колесо мыши = скорость." },
            { "Your character stays where it is while you fly.", "Пока летаешь, персонаж стоит на месте." },
            { "Has its own flashlight (can be turned off below).", "Есть свой фонарик (можно выключить ниже)." },
            { "While flying press G to take your BODY with you (others see you fly, walls don't stop you). G again = drop the body where you are.", "Во время полёта нажми G, чтобы взять ТЕЛО с собой (другие видят, как ты летишь, стены не мешают). Ещё раз G = оставить тело там, где ты." },
            { "Body flying works in any lobby: your position is sent by your own game.", "Полёт с телом работает в любом лобби: твою позицию отправляет твоя же игра." },
            { "Voice from camera (setting): your voice moves with the camera; friends with LorraRo hear it there.", "Голос из камеры (настройка): голос летит с камерой; друзья с LorraRo слышат его оттуда." },
            { "Speed", "Скорость" },
            { "Mouse sensitivity (x game)", "Чувствительность мыши (x игры)" },
            { "Smoothness", "Плавность" },
            { "Flashlight while flying", "Фонарик в полёте" },
            { "Flashlight brightness", "Яркость фонарика" },
            { "Voice from camera (off = from your body)", "Голос из камеры (выкл = из тела)" },
            { "Voice from camera", "Голос из камеры" },
            { "Your voice moves with the camera. Friends with LorraRo hear you there; players without it still hear you from your body.", "Голос летит с камерой. Друзья с LorraRo слышат тебя оттуда; игроки без мода всё равно слышат тебя от тела." },
            { "Your voice stays at your character, wherever the camera flies.", "Голос остаётся у персонажа, куда бы ни улетела камера." },
            { "Body dropped here", "Тело оставлено здесь" },
            { "Flying with your body", "Полёт с телом" },
            { "Turn off Free Cam first (F)", "Сначала выключи свободную камеру (F)" },
            { "You're dead - only the camera can fly", "Ты мёртв - летать может только камера" },
            { "Get up first", "Сначала встань" },

            // Module: Full Map
            { "Full Map", "Полная карта" },
            { "Whole map revealed + all valuables on it.", "Вся карта открыта + все ценности на ней." },
            { "Your map (Tab) shows every room right away, plus every valuable even before you find it. Only on your screen.", "Твоя карта (Tab) сразу показывает все комнаты и все ценности, даже ненайденные. Только у тебя на экране." },
            { "Every room is shown on your map from the start of the level.", "Все комнаты видны на карте с начала уровня." },
            { "Valuables you haven't found yet show up as map dots too.", "Ненайденные ценности тоже видны точками на карте." },
            { "Nothing changes for other players: the map is only drawn on your screen, so this works in any lobby.", "Для других ничего не меняется: карта рисуется только у тебя, так что работает в любом лобби." },
            { "Turning it off mid-level doesn't hide rooms again (next level is normal).", "Если выключить посреди уровня, комнаты не спрячутся (следующий уровень обычный)." },
            { "Reveal all rooms", "Открыть все комнаты" },
            { "Show all valuables", "Показать все ценности" },

            // Module: Long Arms
            { "Long Arms", "Длинные руки" },
            { "Longer grab range, no beam overcharge.", "Дальше хватаешь, луч не перегревается." },
            { "Grab things from further away, hold them further out, and never overcharge your grab beam. Only affects you.", "Хватай вещи издалека, держи их дальше и никогда не перегревай луч. Влияет только на тебя." },
            { "Grab range: how far you can reach and hold things (on top of your Range upgrades).", "Дальность хвата: как далеко достаёшь и держишь вещи (поверх улучшений дальности)." },
            { "No Overcharge: your grab beam never overheats on later levels.", "Без перегрева: луч никогда не перегревается на поздних уровнях." },
            { "Grab STRENGTH is decided by the host, so heavy stuff stays heavy.", "СИЛУ хвата решает хост, так что тяжёлое остаётся тяжёлым." },
            { "Grab range", "Дальность хвата" },
            { "No Overcharge", "Без перегрева" },

            // Module: Host Prank
            { "Host Prank", "Приколы хоста" },
            { "Prank your friends (you must be the host).", "Разыгрывай друзей (нужно быть хостом)." },
            { "Prank your friends as the host: play creepy game sounds, fire a Huntsman shot next to someone, or flash a monster behind them.", "Разыгрывай друзей как хост: жуткие звуки игры, выстрел Охотника рядом с кем-то или монстр, мелькнувший у них за спиной." },
            { "SOUNDS: pick one of the game's own creepy sounds and play it - everyone hears it as a real sound in the level.", "ЗВУКИ: выбери жуткий звук из игры и включи - все услышат его как настоящий звук на уровне." },
            { "PLAYERS: pick a player, then prank only them:", "ИГРОКИ: выбери игрока и разыграй только его:" },
            { "Huntsman shot - a real Huntsman gunshot 2 m from them (hidden under the floor, aims away - nobody gets hurt).", "Выстрел Охотника - настоящий выстрел в 2 м от него (спрятан под полом, целится мимо - никто не пострадает)." },
            { "Monster flash - the monster you pick pops up behind them for a split second, then vanishes.", "Мелькание монстра - выбранный монстр на миг появляется у него за спиной и исчезает." },
            { "Friends don't need the mod - only the host.", "Друзьям мод не нужен - только хосту." },
            { "Pranks work inside a level (not in the lobby, shop or menu).", "Приколы работают на уровне (не в лобби, магазине или меню)." },
            { "1. SOUNDS - everyone hears them in the level", "1. ЗВУКИ - их слышат все на уровне" },
            { "2. PLAYERS - click one to prank them", "2. ИГРОКИ - нажми на одного, чтобы разыграть" },
            { "Test mode: only I hear it (to find a good one)", "Тест: слышу только я (чтобы подобрать звук)" },
            { "Play next to the picked player (off = next to you)", "Играть рядом с выбранным игроком (выкл = рядом с тобой)" },
            { "Play the picked sound next to them", "Включить выбранный звук рядом с ним" },
            { "Huntsman shot 2 m away", "Выстрел Охотника в 2 м" },
            { "Monster flash - pick a monster, then press the button", "Мелькание монстра - выбери монстра и нажми кнопку" },
            { "Flash the monster behind them", "Показать монстра за спиной" },
            { "Flash distance behind them", "Расстояние за спиной" },
            { "Flash visible for", "Видно в течение" },
            { "Pick a monster first.", "Сначала выбери монстра." },
            { "Pick a player first.", "Сначала выбери игрока." },
            { "Pick a sound in SOUNDS first.", "Сначала выбери звук в ЗВУКАХ." },
            { "Wait a second, the last prank is still running.", "Подожди, предыдущий прикол ещё идёт." },
            { "You are not the host - pranks only work when you host.", "Ты не хост - приколы работают, только когда ты хост." },
            { "You are not the host - only the host can do this.", "Ты не хост - это может только хост." },
            { "Huntsman shot failed (no gun found).", "Выстрел не удался (ружьё не найдено)." },
            { "Couldn't spawn the Huntsman.", "Не удалось создать Охотника." },
            { "Couldn't spawn that monster.", "Не удалось создать этого монстра." },
            { "Huntsman not found in this game version.", "В этой версии игры нет Охотника." },
            { "No level sound player here.", "Здесь нет проигрывателя звуков уровня." },
            { "Monster is gone", "Монстр исчез" },
            { "Can't reach them", "До него не достать" },
            { "Players", "Игроки" },
            { "Player", "Игрок" },
            { "Test player", "Тестовый игрок" },
            { "ambience breaker", "звуки окружения" },

            // Module: Self Revive Guide
            { "Self Revive Guide", "Самовозрождение" },
            { "Walk your dead head to an extraction to get revived.", "Доведи мёртвую голову до точки выгрузки - и тебя возродят." },
            { "When you die: your head never runs out of energy and an arrow shows the way to the nearest extraction point. Walk your head inside - when the team finishes that extraction, the game revives you. Works in any lobby, host doesn't need the mod.", "Когда умрёшь: у головы бесконечная энергия, а стрелка показывает путь к ближайшей точке выгрузки. Заведи голову внутрь - когда команда завершит эту выгрузку, игра тебя возродит. Работает в любом лобби, хосту мод не нужен." },
            { "Dead? Spectate your own head and hold Jump to hop / walk it.", "Умер? Переключись на свою голову и держи Прыжок, чтобы прыгать / ходить." },
            { "The arrow at the top points to the nearest unfinished extraction point, with distance and floor (up/down).", "Стрелка сверху показывает на ближайшую незавершённую точку выгрузки, с расстоянием и этажом (выше/ниже)." },
            { "When your head is inside, it says so. You get revived when that extraction is completed (team deposits the money).", "Когда голова внутри - будет написано. Возродят, когда эту выгрузку завершат (команда сдаст деньги)." },
            { "This is the game's own revive rule, so it works with a normal host.", "Это родное правило игры, поэтому работает и с обычным хостом." },
            { "Can't revive you if every extraction is already finished or nobody alive is left to complete one.", "Не сработает, если все выгрузки уже завершены или живых, чтобы завершить, не осталось." },
            { "You're alive - nothing to do.", "Ты жив - делать нечего." },
            { "Waiting for your head...", "Ждём твою голову..." },
            { "Head inside an extraction point - waiting for it to complete.", "Голова в точке выгрузки - ждём завершения." },
            { "No unfinished extraction points.", "Незавершённых точек выгрузки нет." },

            // Module: Infinite Dead Head
            { "Infinite Dead Head", "Бесконечная голова" },
            { "Your dead head never runs out of energy.", "У мёртвой головы не кончается энергия." },
            { "When you die, your head's energy never runs out: move and hop around as much as you want while spectating. Only affects you.", "Когда умираешь, энергия головы не кончается: двигайся и прыгай сколько хочешь, пока наблюдаешь. Влияет только на тебя." },
            { "Only does something while you are dead and controlling your head.", "Работает, только пока ты мёртв и управляешь головой." },
            { "Safe version of the InfiniteDeadHead mod (that one spams errors and lags some lobbies) - you can remove that mod.", "Безопасная версия мода InfiniteDeadHead (тот сыпет ошибками и лагает в некоторых лобби) - его можно удалить." },
            { "Works in any lobby.", "Работает в любом лобби." },
            { "Head energy: full", "Энергия головы: полная" },

            // Module: Infinite Stamina
            { "Infinite Stamina", "Бесконечная выносливость" },
            { "Your stamina never runs out.", "Выносливость никогда не кончается." },
            { "Your stamina never runs out: sprint and slide as much as you want. Only affects you.", "Выносливость не кончается: бегай и скользи сколько хочешь. Влияет только на тебя." },
            { "Sprint, slide and tumble-climb as much as you want.", "Бегай, скользи и карабкайся сколько хочешь." },
            { "no stamina drain", "выносливость не тратится" },

            // Module: Kill Feed
            { "Kill Feed", "Лента убийств" },
            { "Kill feed like in shooters.", "Лента убийств как в шутерах." },
            { "Top-right feed like in shooters: which monster killed which player, and which monsters died.", "Лента справа вверху как в шутерах: какой монстр убил какого игрока и какие монстры погибли." },
            { "Top-right lines like \"Huntsman killed Petya\".", "Строки справа вверху вроде \"Охотник убил Петю\"." },
            { "Also shows players who died to other things, and monsters that get destroyed.", "Также показывает игроков, умерших от другого, и уничтоженных монстров." },
            { "Also: \"X was revived\" and \"X picked up Vase ($5 200)\" for expensive valuables (both can be turned off).", "А ещё: \"X воскрешён\" и \"X подобрал Вазу ($5 200)\" для дорогих ценностей (оба можно выключить)." },
            { "Lines fade out after \"Stays on screen\" seconds.", "Строки исчезают через \"На экране\" секунд." },
            { "Show monster deaths", "Показывать смерти монстров" },
            { "Show revives (\"X was revived\")", "Показывать воскрешения (\"X воскрешён\")" },
            { "Show big pickups (\"X picked up a $5k valuable\")", "Показывать крупные находки (\"X подобрал ценность на $5k\")" },
            { "Big pickup = worth at least", "Крупная находка = стоит минимум" },
            { "Stays on screen", "На экране" },
            { "Text size", "Размер текста" },

            // Module: Laser Sight
            { "Laser Sight", "Лазерный прицел" },
            { "See where your gun will shoot.", "Видно, куда выстрелит оружие." },
            { "A see-through laser on guns that shows where the shot goes, with a ring for the bullet spread.", "Прозрачный лазер на оружии показывает, куда полетит выстрел, а кольцо - разброс." },
            { "Every held gun gets a thin, see-through laser from the barrel to where the bullet will land.", "У каждого оружия в руках тонкий прозрачный лазер от ствола до места попадания." },
            { "The ring at the end shows the spread: bullets land somewhere inside it. Shotguns get a big ring, precise guns a tiny one.", "Кольцо на конце - разброс: пули попадут куда-то внутрь. У дробовика кольцо большое, у точного оружия маленькое." },
            { "Works on your gun and on guns your teammates hold (you see them, they don't need the mod).", "Работает на твоём оружии и на оружии союзников (видишь ты, им мод не нужен)." },
            { "Lasers on teammates' guns too", "Лазеры и у союзников" },
            { "Spread ring at the end", "Кольцо разброса на конце" },

            // Module: Level Timer
            { "Level Timer", "Таймер уровня" },
            { "Time yourself on every level.", "Засекай время на каждом уровне." },
            { "Small timer: time on this level and your best time to finish all extractions on it.", "Маленький таймер: время на уровне и твой рекорд закрытия всех точек выноса." },
            { "Starts when the level starts, stops when all extraction points are done.", "Стартует с началом уровня, стоп - когда все точки выноса закрыты." },
            { "Turns green when you finish, gold when you beat your best.", "Зелёный, когда закончил, золотой - когда побил рекорд." },
            { "Your best time for each level map is saved and shown next to it (\"Best\").", "Рекорд для каждой карты сохраняется и показывается рядом (\"Рекорд\")." },
            { "Reset best times", "Сбросить рекорды" },

            // Module: Monster Control
            { "Monster Control", "Управление монстрами" },
            { "Monster list + watch any monster. Host: drive it.", "Список монстров + наблюдение за любым. Хост: управляй им." },
            { "List of every monster on the map (with distance and HP). Click one to watch it in third person. If you're the HOST you drive it: walk it around and the Huntsman shoots where you aim.", "Список всех монстров на карте (с расстоянием и ХП). Нажми на одного, чтобы смотреть от третьего лица. Если ты ХОСТ - управляешь им: водишь, а Охотник стреляет, куда целишься." },
            { "Any lobby: see every monster on the map and watch it from behind.", "Любое лобби: видно всех монстров на карте, можно смотреть из-за спины." },
            { "Host: WASD walks the monster, Shift = run. Its own brain still attacks players you walk it into.", "Хост: WASD водит монстра, Shift = бег. Его мозги всё равно атакуют игроков, к которым ты его подведёшь." },
            { "Host + Huntsman: left click fires where you aim.", "Хост + Охотник: ЛКМ стреляет, куда целишься." },
            { "Mouse = look around, wheel = zoom, C = next monster, X = let go.", "Мышь = осмотр, колесо = зум, C = следующий монстр, X = отпустить." },
            { "Flying monsters can't be walked around, only watched.", "Летающими монстрами нельзя ходить, только смотреть." },
            { "New monsters that spawn later show up in the list automatically.", "Новые монстры сами появляются в списке." },
            { "<color=#5dff7a>Not host: click a monster to WATCH it.</color>", "<color=#5dff7a>Не хост: нажми на монстра, чтобы НАБЛЮДАТЬ.</color>" },
            { "<color=#ffb347>You're the host: click a monster to CONTROL it.</color>", "<color=#ffb347>Ты хост: нажми на монстра, чтобы УПРАВЛЯТЬ им.</color>" },
            { "WASD move (host), Shift run, mouse look, wheel zoom, LMB = Huntsman shot, ", "WASD движение (хост), Shift бег, мышь обзор, колесо зум, ЛКМ = выстрел Охотника, " },
            { "Also list monsters that are away (despawned)", "Показывать и ушедших монстров (исчезнувших)" },
            { "No monsters found yet", "Монстров пока нет" },
            { "That monster is away right now", "Этот монстр сейчас далеко" },
            { "Only the Huntsman can shoot", "Стрелять может только Охотник" },
            { "Let go", "Отпустить" },
            { " ATTACK!", " АТАКА!" },

            // Module: Monster Name Tags
            { "Monster Name Tags", "Имена монстров" },
            { "See monsters through walls.", "Видно монстров сквозь стены." },
            { "Puts the monster's name above its head, visible through walls, with its health and what it's doing.", "Имя монстра над головой, видно сквозь стены, с его здоровьем и тем, что он делает." },
            { "Shows the monster's name above it, even behind walls.", "Имя монстра над ним, даже за стеной." },
            { "Optional: distance, health (exact as host, estimated as client) and what it's doing: HUNTING, STUNNED, searching.", "По желанию: расстояние, здоровье (точное у хоста, примерное у клиента) и что делает: ОХОТИТСЯ, ОГЛУШЁН, ищет." },
            { "Up to 60% of \"Name visible up to\" (12 m by default) the name is fully visible, then it fades and is gone at that distance (20 m).", "До 60% от \"Имя видно до\" (12 м по умолчанию) имя видно полностью, дальше тускнеет и пропадает на этом расстоянии (20 м)." },
            { "Past that, a faint red dot still shows where the monster is, up to \"Red dot up to\" (30 m).", "Дальше слабая красная точка ещё показывает монстра, до \"Красная точка до\" (30 м)." },
            { "Not host: health is tracked from hits you see, heals aren't (~).", "Не хост: здоровье считается по видимым ударам, лечение не учитывается (~)." },
            { "Name visible up to", "Имя видно до" },
            { "Red dot up to", "Красная точка до" },
            { "Show distance", "Показывать расстояние" },
            { "Show health", "Показывать здоровье" },
            { "Show what it's doing (HUNTING, STUNNED...)", "Показывать, что делает (ОХОТИТСЯ, ОГЛУШЁН...)" },

            // Module: Movement Tweaks
            { "Movement Tweaks", "Настройки движения" },
            { "Movement", "Движение" },
            { "Faster running, higher jumps, low gravity, no tumbling.", "Быстрее бег, выше прыжки, низкая гравитация, без падений." },
            { "Walk/sprint/crouch speed, jump height, gravity and no-tumble for yourself. Only affects you.", "Скорость ходьбы/бега/приседа, высота прыжка, гравитация и без падений. Влияет только на тебя." },
            { "Speeds and jump are multipliers on top of your upgrades (1.0x = normal).", "Скорости и прыжок - множители поверх улучшений (1.0x = обычно)." },
            { "Low gravity = floaty jumps and slow falls.", "Низкая гравитация = плавные прыжки и медленное падение." },
            { "No Tumble: you get back up right away when something knocks you over (your own tumble key still works).", "Без падений: сразу встаёшь, если что-то сбило (твоя клавиша падения работает)." },
            { "Your movement runs on your own game, so this works in any lobby, not only yours.", "Твоё движение считает твоя игра, так что работает в любом лобби, не только в твоём." },
            { "Game slow-down effects (like some monsters) still win while they last.", "Замедления от игры (например, от монстров) всё равно действуют, пока идут." },
            { "Walk speed", "Скорость ходьбы" },
            { "Sprint speed", "Скорость бега" },
            { "Crouch speed", "Скорость приседа" },
            { "Jump", "Прыжок" },
            { "Gravity", "Гравитация" },
            { "No Tumble (get up instantly)", "Без падений (сразу вставать)" },

            // Module: Night Vision Goggles
            { "Night Vision Goggles", "Очки ночного видения" },
            { "Night-vision goggles on a key.", "Очки ночного видения на клавишу." },
            { "Press N to put on military night-vision goggles: green view, darkness doesn't matter. Other LorraRo players see them on your head.", "Нажми N, чтобы надеть военные очки ночного видения: зелёная картинка, темнота не мешает. Другие игроки с LorraRo видят их на тебе." },
            { "Press N (change below in the config) to put the goggles on or take them off.", "Нажми N (меняется в конфиге), чтобы надеть или снять очки." },
            { "Goggles on: the screen goes green and dark rooms become visible.", "Очки надеты: экран зелёный, тёмные комнаты видно." },
            { "Other players who also have LorraRo see military goggles on your head, with a strap at the back. Goggles off = no trace of them.", "Другие игроки с LorraRo видят военные очки у тебя на голове, с ремешком сзади. Снял - и их нет." },
            { "Players without the mod don't see the goggles (the game can't show them a model they don't have).", "Игроки без мода очков не видят (игра не может показать модель, которой у них нет)." },
            { "Brightness in the dark", "Яркость в темноте" },
            { "Green tint", "Зелёный оттенок" },
            { "Night vision off", "Ночное видение выключено" },
            { "<color=#5dff7a>Night vision ON</color>", "<color=#5dff7a>Ночное видение ВКЛ</color>" },

            // Module: Plot Armor
            { "Plot Armor", "Сюжетная броня" },
            { "Weaker monster hits, no dying, HP regen. Only affects you.", "Слабее удары монстров, не умираешь, реген ХП. Влияет только на тебя." },
            { "Main character energy: weaker monster hits, less other damage, refuse to die, regenerate HP. Only affects you.", "Энергия главного героя: удары монстров слабее, другой урон меньше, отказ умирать, реген ХП. Влияет только на тебя." },
            { "Monster hit strength: 100% = normal, 50% = a 100 dmg hit (like the Huntsman's shot) does 50.", "Сила ударов монстров: 100% = обычно, 50% = удар на 100 (как выстрел Охотника) снимет 50." },
            { "Other damage: falls, explosions, thrown items, traps. 0% = none.", "Другой урон: падения, взрывы, брошенные предметы, ловушки. 0% = нет." },
            { "Never Die: hits can't drop you below 1 HP.", "Не умирать: удары не опустят ниже 1 ХП." },
            { "Regen + Heal Full, optionally only while you're in the truck (looks like a host mod).", "Реген + полное лечение, можно только в грузовике (выглядит как мод хоста)." },
            { "Your HP is handled by your own game, so this works in any lobby, not only yours.", "Твоё ХП считает твоя игра, так что работает в любом лобби, не только в твоём." },
            { "Doesn't stop scripted deaths (losing the level, arena).", "Не спасает от сюжетных смертей (проигрыш уровня, арена)." },
            { "Monster hit strength", "Сила ударов монстров" },
            { "Other damage (falls, explosions, items)", "Другой урон (падения, взрывы, предметы)" },
            { "Never Die (stay at 1 HP)", "Не умирать (остаться на 1 ХП)" },
            { "Regen", "Регенерация" },
            { "Heal only inside the truck", "Лечиться только в грузовике" },
            { "Heal Full", "Вылечиться полностью" },
            { "Healed to full", "Вылечен полностью" },
            { "Get in the truck first", "Сначала залезь в грузовик" },
            { "Healing", "Лечение" },

            // Module: Podstava (frame job)
            { "Podstava", "Подстава" },
            { "Make a friend \"say\" something he never said.", "Заставь друга \"сказать\" то, чего он не говорил." },
            { "Frame a friend: make another player say anything in their own game voice.", "Подставь друга: другой игрок скажет что угодно своим игровым голосом." },
            { "Everyone hears it in HIS chat voice, from HIS character, with the speech bubble over HIS head - like he typed it.", "Все слышат это ЕГО голосом из чата, от ЕГО персонажа, с облачком над ЕГО головой - будто он сам написал." },
            { "By default he doesn't hear it himself, so he has no idea why everyone is laughing.", "По умолчанию он сам этого не слышит и не понимает, почему все ржут." },
            { "\"Whisper\" makes it quiet, like when crouching. Works only when you host, in a level / lobby / shop.", "\"Шёпот\" делает тише, как в приседе. Работает, только когда ты хост, на уровне / в лобби / магазине." },
            { "Pick a player, type a line (or click a ready one), press SAY IT.", "Выбери игрока, напиши фразу (или нажми готовую), нажми СКАЗАТЬ." },
            { "1. WHO says it", "1. КТО говорит" },
            { "2. WHAT he says", "2. ЧТО он говорит" },
            { "3. GO", "3. ПОЕХАЛИ" },
            { "SAY IT", "СКАЗАТЬ" },
            { "He hears it too (off = only the others hear it)", "Он тоже слышит (выкл = слышат только другие)" },
            { "Whisper", "Шёпот" },
            { "<color=#888888>Ready lines can be edited in yu.lorraro.cfg (Podstava > ReadyLines).</color>", "<color=#888888>Готовые фразы меняются в yu.lorraro.cfg (Podstava > ReadyLines).</color>" },
            { "<color=#ff9a1f>Podstava:</color> pick a player first.", "<color=#ff9a1f>Подстава:</color> сначала выбери игрока." },
            { "<color=#ff9a1f>Podstava:</color> type something first.", "<color=#ff9a1f>Подстава:</color> сначала напиши что-нибудь." },
            { "Test line", "Тестовая фраза" },
            { "setup / frame job", "подстава" },

            // Module: Public Lobby Save
            { "Public Lobby Save", "Сохранение для публичного лобби" },
            { "Play your saved run in a public lobby.", "Играй своё сохранение в публичном лобби." },
            { "Host a public lobby on one of your saves instead of a new run.", "Хости публичное лобби на своём сохранении вместо нового забега." },
            { "Normally a public lobby (server list) always starts a NEW run.", "Обычно публичное лобби (список серверов) всегда начинает НОВЫЙ забег." },
            { "Pick one of your saves below, then create a public server as usual (Server list > Create): it loads that save.", "Выбери сохранение ниже и создай публичный сервер как обычно (Список серверов > Создать): загрузится это сохранение." },
            { "Pick \"New run\" to get the normal behaviour back.", "Выбери \"Новый забег\", чтобы вернуть обычное поведение." },
            { "Then: Main menu > Server list > Create server.", "Потом: Главное меню > Список серверов > Создать сервер." },
            { "Pick the save for public lobbies", "Выбери сохранение для публичных лобби" },
            { "New run (game default)", "Новый забег (как в игре)" },
            { "new run", "новый забег" },
            { "Reload save list", "Обновить список сохранений" },
            { "create server", "создать сервер" },

            // Module: Sound Radar
            { "Sound Radar", "Звуковой радар" },
            { "See where sounds come from.", "Видно, откуда звуки." },
            { "Shows sounds around you as arrows on a ring around your crosshair: where they came from and what made them.", "Звуки вокруг - стрелками на кольце у прицела: откуда пришли и что их издало." },
            { "Every sound near you shows up as an arrow on a ring around the crosshair, pointing where it came from.", "Каждый звук рядом - стрелка на кольце вокруг прицела, указывает, откуда он." },
            { "Red = monster (with its name), blue = teammate, yellow = crash / impact, purple = creepy level noise, grey = other.", "Красный = монстр (с именем), синий = союзник, жёлтый = удар, фиолетовый = жуткий звук уровня, серый = другое." },
            { "^ / v = the sound is above / below you. Arrows fade out after a moment; louder and closer = brighter.", "^ / v = звук выше / ниже тебя. Стрелки быстро гаснут; громче и ближе = ярче." },
            { "Your own sounds are ignored.", "Твои собственные звуки не показываются." },
            { "Write what made the sound", "Подписывать, что издало звук" },
            { "Hear range", "Дальность слуха" },
            { "Arrow stays for", "Стрелка держится" },
            { "Footsteps", "Шаги" },

            // Module: Tax Evasion
            { "Tax Evasion", "Уклонение от налогов" },
            { "Get more money from every extraction.", "Больше денег с каждого выноса." },
            { "Every extraction you complete pays an extra % on top - for solo and small teams.", "Каждый вынос платит дополнительный % сверху - для соло и маленьких команд." },
            { "Each completed extraction point pays a bonus on top of its haul: +10% up to +1000%.", "Каждая закрытая точка выноса платит бонус сверху: от +10% до +1000%." },
            { "Example at +100%: you extract $30k, you get $60k. At +1000% (x11): you get $330k.", "Пример при +100%: вынес $30k - получил $60k. При +1000% (x11): получишь $330k." },
            { "Only works when you are the host (or solo). Doesn't change the quota you need to reach.", "Работает, только когда ты хост (или соло). Норму выноса не меняет." },
            { "A message shows how much the taxman didn't get.", "Сообщение покажет, сколько не досталось налоговой." },
            { "Bonus per extraction", "Бонус за вынос" },

            // Module: Teleport
            { "Teleport", "Телепорт" },
            { "Teleport to the truck, extraction or a teammate.", "Телепорт к грузовику, точке выноса или союзнику." },
            { "Teleport yourself to the truck, the nearest extraction point or any teammate. Only moves you.", "Телепортируй себя к грузовику, ближайшей точке выноса или любому союзнику. Двигает только тебя." },
            { "Truck: back to the truck's safe spot.", "Грузовик: обратно в безопасную точку у грузовика." },
            { "Extraction: the nearest one that isn't finished yet.", "Вынос: ближайшая незакрытая точка." },
            { "Players: pick a living teammate.", "Игроки: выбери живого союзника." },
            { "Your position is sent by your own game, so this works in any lobby.", "Твою позицию отправляет твоя игра, так что работает в любом лобби." },
            { "Doesn't work while you're knocked over or dead. Items you hold may get dropped.", "Не работает, пока ты упал или мёртв. Вещи в руках могут выпасть." },
            { "Truck", "Грузовик" },
            { "Nearest extraction", "Ближайший вынос" },
            { "No truck here", "Здесь нет грузовика" },
            { "No open extraction point", "Нет открытой точки выноса" },
            { "You're dead", "Ты мёртв" },
            { "Not in a level", "Не на уровне" },

            // Module: Valuable Info
            { "Valuable Info", "Инфо о ценностях" },
            { "See what the thing you hold is worth.", "Видно, сколько стоит то, что держишь." },
            { "Shows the value of the valuable you're holding and how much it already lost.", "Показывает стоимость ценности в руках и сколько она уже потеряла." },
            { "While you hold a valuable, a line under your crosshair shows its value now and what it was worth.", "Пока держишь ценность, строка под прицелом показывает её цену сейчас и сколько она стоила." },
            { "Lost value is shown in red (money and %), so you know if it's still worth carrying carefully.", "Потеря показана красным (деньги и %), чтобы понимать, стоит ли ещё нести аккуратно." },
            { "Color: green = fine, yellow = damaged, red = badly damaged.", "Цвет: зелёный = цела, жёлтый = повреждена, красный = сильно повреждена." },
            { "Distance below crosshair", "Расстояние под прицелом" },

            // Module: Double Jump
            { "Double Jump", "Двойной прыжок" },
            { "Jump again in the air.", "Прыгай ещё раз в воздухе." },
            { "Jump again while in the air (on top of any Extra Jump upgrades you bought). Works in any lobby.", "Прыгай ещё раз в воздухе (поверх купленных улучшений прыжка). Работает в любом лобби." },
            { "Your jumps are done by your own game (the same way the Extra Jump upgrade works), so the host doesn't have to have the mod.", "Прыжки считает твоя игра (так же, как улучшение доп. прыжка), так что хосту мод не нужен." },
            { "Extra jumps in the air", "Доп. прыжки в воздухе" },

            // Module: Self Charge
            { "Self Charge", "Зарядка собой" },
            { "Charge a held weapon with your own HP.", "Заряжай оружие в руках своим ХП." },
            { "Out of truck energy? Hold a battery item (gun, drone, tool), hold the key and turn your own HP into charge.", "Кончилась энергия в грузовике? Держи предмет с батареей (оружие, дрон, инструмент), зажми клавишу и превращай своё ХП в заряд." },
            { "Hold the item with your grab beam, then hold B (change in settings). You never go below 10 HP.", "Держи предмет лучом, потом зажми B (меняется в настройках). Ниже 10 ХП не опустишься." },
            { "Batteries live on the HOST's game. Works in your lobby, or when the host also runs LorraRo with Self Charge on (it checks you really hold the item).", "Батареи живут в игре ХОСТА. Работает в твоём лобби или если у хоста тоже LorraRo с включённой Зарядкой собой (он проверит, что ты правда держишь предмет)." },
            { "HP per 10% charge", "ХП за 10% заряда" },
            { "Let other players charge too (host)", "Разрешить заряжаться другим (хост)" },
            { "Hold a battery item first (gun, drone...)", "Сначала возьми предмет с батареей (оружие, дрон...)" },
            { "Battery is full", "Батарея полная" },
            { "Not enough HP (min 10)", "Мало ХП (минимум 10)" },
            { "The host's game controls batteries and doesn't run LorraRo Self Charge - can't charge here.", "Батареи контролирует игра хоста, а у него нет LorraRo с Зарядкой собой - здесь зарядиться нельзя." },
            { "Charging...", "Заряжаю..." },
            { "No such host? Game tricks that work anywhere: break a desert Energy Crystal valuable right next to the item (it bursts into a charging cloud), or use a Battery Orb / Recharge Drone.", "Нет такого хоста? Приёмы самой игры, работают везде: разбей пустынный Энергокристалл (ценность) прямо рядом с предметом - он взорвётся заряжающим облаком; или используй Батарейную сферу / Зарядный дрон." },

            // Module: FPS Boost
            { "FPS Boost", "Ускорение FPS" },
            { "More FPS, the game looks the same.", "Больше FPS, игра выглядит так же." },
            { "More FPS with almost no visible change: stop drawing what the fog hides, no shadows from far lights, fewer heavy lights.", "Больше FPS почти без видимых изменений: не рисуем то, что скрыто туманом, без теней от дальних ламп, меньше тяжёлого света." },
            { "Cut at the fog: the game draws everything up to far away, even behind the fog where you can't see it. This stops at the fog.", "Обрезка по туману: игра рисует всё далеко вперёд, даже за туманом, где ничего не видно. Здесь рисуется только до тумана." },
            { "Far light shadows off: lamps far from you stop casting shadows (you can't see those shadows anyway).", "Без теней от дальних ламп: далёкие лампы перестают отбрасывать тени (их всё равно не видно)." },
            { "Shadow distance and max lights: lower = more FPS.", "Дальность теней и число источников света: меньше = больше FPS." },
            { "Only your screen changes, so it works in any lobby.", "Меняется только твой экран, так что работает в любом лобби." },
            { "Graphics mods (like REPO Fidelity on Ultra) can eat the FPS back - set them lower.", "Графические моды (например, REPO Fidelity на Ultra) съедают FPS обратно - поставь их ниже." },
            { "Cut the view at the fog", "Обрезать вид по туману" },
            { "No shadows from far lights", "Без теней от дальних ламп" },
            { "Light shadows up to", "Тени от ламп до" },
            { "Shadow distance", "Дальность теней" },
            { "Max lights per object", "Макс. источников света на объект" },
        };

        /// <summary>
        /// Only the exact code "en" or an unbound entry counts as English; any other stored value,
        /// including an unknown code, sends T through the Russian tables.
        /// </summary>
        internal static bool IsEnglish => Language == null || Language.Value == "en";

        /// <summary>
        /// Looks the stored code up in Codes and clamps a miss to index 0. For example, "ru" gives
        /// index 1 and "Русский", an unbound entry falls back to "en" and gives "English", and an
        /// unknown value such as "xx" gives -1, clamped to 0, which also shows "English".
        /// </summary>
        internal static string CurrentName => Names[Mathf.Max(0, Array.IndexOf(Codes, Language?.Value ?? "en"))];

        /// <summary>
        /// Must be called before Set, T or IsEnglish can do anything beyond English, since all of
        /// them check for the entry that this creates.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // Registers the entry under section "Menu" and key "Language" with "en" as the
            // default, so a fresh config starts in English; a value already saved in the file is
            // what Language.Value returns afterwards.
            Language = cfg.Bind("Menu", "Language", "en", "Menu language: en = English, ru = Русский.");
        }

        /// <summary>
        /// Switches the language and redraws every tracked text at once, so the menu changes
        /// without being rebuilt; the code is stored as given without checking it against Codes.
        /// </summary>
        internal static void Set(string code)
        {
            // Does nothing before Bind, and does nothing when the requested code is already
            // active, which avoids clearing the cache and redrawing every tracked text for no
            // change.
            if (Language == null || Language.Value == code) return;
            // The new value must be stored before the cache is cleared and texts are redrawn,
            // because T reads IsEnglish from this entry during the redraw below.
            Language.Value = code;
            // Cached results are keyed only by the input text, not by language, so they are
            // dropped here to keep results computed under the old value from being returned after
            // the switch.
            _cache.Clear();
            // Runs before the redraw so the Cyrillic fallback is in place when the new text is
            // assigned; it is also called when switching to English, where it either adds the
            // fallback or returns early because the work is already done.
            EnsureFont();
            // every tracked text gets its English source translated again
            foreach (KeyValuePair<TextMeshProUGUI, string> kv in _sources.ToList())
            {
                // A tracked component that Unity has destroyed compares equal to null through
                // Unity's equality operator; its entry is removed and skipped. The loop walks a
                // ToList snapshot, because removing from the dictionary while enumerating it
                // directly would throw.
                if (kv.Key == null) { _sources.Remove(kv.Key); continue; }
                // Recomputes from the stored English source: in English T returns the source
                // unchanged, which restores the original wording, and in Russian it translates it
                // fresh.
                kv.Key.text = T(kv.Value);
            }
        }

        // remember the English source of a text so it can be redrawn when the language changes; null stops tracking
        internal static void Track(TextMeshProUGUI t, string source)
        {
            // A null component cannot be redrawn later, so it is ignored rather than stored as a
            // key.
            if (t == null) return;
            // A null source is the way callers stop tracking a component, for example when its
            // text no longer comes from a fixed English string; the component keeps whatever text
            // it currently shows.
            if (source == null) { _sources.Remove(t); return; }
            // Overwrites any earlier source for the same component, so a label that is reused with
            // new text is redrawn from its latest English source. Track only records the source;
            // the text shown on screen changes only when the caller or Set assigns it.
            _sources[t] = source;
        }

        /// <summary>
        /// Returns the text in the current language. The first matching step wins: an exact
        /// whole-string match, a match on the trimmed text with its outer whitespace kept, or
        /// phrase-by-phrase replacement. Parts with no entry stay in English.
        /// </summary>
        internal static string T(string s)
        {
            // Null or empty input is returned as it came in, and in English every string is
            // returned untouched without filling the cache, so the English path costs only this
            // check.
            if (string.IsNullOrEmpty(s) || IsEnglish) return s;
            // A cache hit skips the dictionary lookups and the phrase scan, which matters for menu
            // text that is translated again every time it is drawn.
            if (_cache.TryGetValue(s, out string cached)) return cached;
            // Filled by exactly one of the three matching steps below before it is cached and
            // returned.
            string result;
            // An exact key match wins first and is the only step besides the trimmed match that
            // uses short entries such as "ON" or "OK". Those short keys are kept out of the phrase
            // pass, so they never replace letters inside longer words.
            if (Ru.TryGetValue(s, out string exact))
                result = exact;
            else
            {
                // Handles labels padded with spaces or line breaks, which would miss the exact
                // lookup even though their visible text has an entry.
                string trimmed = s.Trim();
                // The length check skips the lookup for whitespace-only input, which goes on to
                // the phrase pass instead. On a match, only the inner text is replaced and the
                // outer whitespace stays; for example, "  Speed " becomes "  Скорость ".
                if (trimmed.Length > 0 && Ru.TryGetValue(trimmed, out string inner))
                    result = s.Replace(trimmed, inner);
                else
                {
                    // longer labels and the phrases, longest first so a short piece can't break a longer one
                    if (_phrases == null)
                        _phrases = Ru.Where(kv => kv.Key.Length >= 6).Concat(RuPhrases).OrderByDescending(kv => kv.Key.Length).ToList();
                    // Starts from the unchanged input, so a string that contains no known phrase
                    // comes back exactly as it was given.
                    result = s;
                    // Each replacement works on the result of the previous one, longest key first.
                    // For example, "Nearest extraction: 12 m (upstairs)" first meets the
                    // 20-character key "Nearest extraction: ", which is longer than the label
                    // "Nearest extraction", then "(upstairs)". The result is "Ближайшая выгрузка:
                    // 12 m (этажом выше)", and the shorter label no longer finds a match. The same
                    // ordering turns "Extraction (open)" whole before "Extraction" can match part
                    // of it. The ordinal IndexOf check is case-sensitive and skips Replace when
                    // the key is absent.
                    foreach (KeyValuePair<string, string> p in _phrases)
                        if (result.IndexOf(p.Key, StringComparison.Ordinal) >= 0)
                            result = result.Replace(p.Key, p.Value);
                }
            }
            // Bounds the cache, which fills with every distinct string seen, including texts that
            // contain changing numbers. Once a miss finds 4001 entries, everything is dropped and
            // refilling starts from this one.
            if (_cache.Count > 4000) _cache.Clear();
            // Misses are stored too, so a string with no Russian entry does not repeat the full
            // phrase scan on every frame it is drawn.
            _cache[s] = result;
            // The same cached value is returned for every later call with this exact input until
            // the next language switch or cache clear.
            return result;
        }

        // adds a font with Cyrillic letters as fallback to the menu font
        internal static void EnsureFont()
        {
            // Returns early after the first finished attempt. When the menu font is not available
            // yet, the flag is left unset, so a later call tries again once the font exists.
            if (_fontDone || YuUi.Font == null) return;
            // Any failure in the font work is caught below and logged once, so a broken font setup
            // leaves the menu usable with English-capable glyphs.
            try
            {
                // Fallbacks are added to the shared font asset, so every text using it gets them,
                // not only LorraRo's own.
                TMP_FontAsset font = YuUi.Font;
                // Probes with one Cyrillic capital letter, letting TextMeshPro search the font's
                // existing fallbacks and add the glyph to a dynamic atlas. If the letter is
                // already available there, nothing is added and the check is marked done.
                if (font.HasCharacter('Ж', true, true)) { _fontDone = true; return; }
                // Stays null when no loaded font has the letter, which sends the code to the step
                // that builds a font from the operating system's fonts.
                TMP_FontAsset fallback = null;
                // This search sits in its own try block so that an error while scanning loaded
                // assets only skips the search; the system-font fallback below still runs.
                try
                {
                    // Looks through every loaded TextMeshPro font asset, including ones not used
                    // by any scene object, for another asset that can show the probe letter, so an
                    // existing Cyrillic font is reused before a new one is built.
                    fallback = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault(a => a != null && a != font && a.HasCharacter('Ж', true, true));
                }
                catch { }
                // Unity uses the first of the listed system font names that is installed, at size
                // 48, and TextMeshPro wraps it as a dynamic font asset that can add glyphs when
                // they are first needed.
                if (fallback == null)
                    fallback = TMP_FontAsset.CreateFontAsset(Font.CreateDynamicFontFromOSFont(new[] { "Arial", "Segoe UI", "Tahoma", "Verdana" }, 48));
                // If neither step produced a font, no fallback is added, but the check is still
                // marked done below, so it is not repeated.
                if (fallback != null)
                {
                    // Creates the fallback list when the asset has none, so that the Add below has
                    // a list to go into.
                    if (font.fallbackFontAssetTable == null) font.fallbackFontAssetTable = new List<TMP_FontAsset>();
                    // Adds the fallback only if it is not already there, so the shared list does
                    // not gain duplicate entries for the same font asset.
                    if (!font.fallbackFontAssetTable.Contains(fallback)) font.fallbackFontAssetTable.Add(fallback);
                }
                // Marks the check done after a successful pass whether or not a fallback was
                // added, which ends further attempts for this session.
                _fontDone = true;
            }
            catch (Exception e)
            {
                // Reports only the exception message to the plugin log; Russian text may then show
                // missing-glyph boxes until the game restarts.
                Plugin.Log.LogWarning("LorraRo: Cyrillic font fallback failed: " + e.Message);
                // Also marked done after a failure, so every later Set does not repeat the failing
                // font work and write the same warning to the log again.
                _fontDone = true;
            }
        }
    }
}

/*
 * Builds every piece of display text for the Chamber survivor: one English table and one table per
 * translated language, each keyed by string tokens. Skill keys come from NameToken and
 * DescriptionToken, which upper-case a skill id and add the shared prefix and a suffix, so every
 * table must pass the same ids to produce matching keys. Small formatters turn coefficients into
 * percentages and distances into short numbers using invariant culture. Style wrappers then add
 * rich-text style tags, and Survivor assembles the character card from an intro and tips. Both
 * tables are static auto-property initializers, built once during static initialization of the
 * class, so every number they show is fixed at that moment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ChamberMod.Skills
{
    // Centralized Chamber skill text.
    public static class ChamberSkillTokens
    {
        /// <summary>
        /// Only NameToken and DescriptionToken use this prefix, so changing it renames every skill
        /// key in all language tables at once. The fixed card constants below spell out their full
        /// keys and are unaffected.
        /// </summary>
        public const string Prefix = "CHAMBER_SKILL_";
        /// <summary>
        /// This keyword key does not use Prefix and is shared by all tables. Each translation
        /// builds its entry through Keyword, while English writes the same two-span markup out by
        /// hand, so a change to the markup shape must be made in both places.
        /// </summary>
        public const string SlowKeyword = "CHAMBER_KEYWORD_SLOW";

        // Survivor card: biography, four gameplay tips, and closing outro lines.
        public const string BodyNameToken = "CHAMBER_BODY_NAME";
        /// <summary>
        /// These card constants are full literal keys rather than keys built from a skill id. Each
        /// one appears in English and again in every translated table, and a table without a given
        /// key simply has no entry for it.
        /// </summary>
        public const string SubtitleToken = "CHAMBER_BODY_SUBTITLE";
        public const string SurvivorDescriptionToken = "CHAMBER_DESCRIPTION";
        public const string OutroToken = "CHAMBER_OUTRO";
        /// <summary>
        /// This line is the alternative outro next to OutroToken. Each language supplies both lines
        /// as separate entries, and neither one passes through Survivor.
        /// </summary>
        public const string OutroFailureToken = "CHAMBER_OUTRO_FAILURE";
        public const string PassiveNameToken = "CHAMBER_PASSIVE_NAME";
        public const string PassiveDescriptionToken = "CHAMBER_PASSIVE_DESC";
        /// <summary>
        /// The two hint keys hold short two-part prompts (an action, a colon, a result). Every
        /// table keeps that shape, for example "Again: scope" in English and "Erneut: Zielfernrohr"
        /// in German.
        /// </summary>
        public const string HintScopeToken = "CHAMBER_HINT_SCOPE";
        public const string HintRecallToken = "CHAMBER_HINT_RECALL";

        /// <summary>
        /// This is the key of the Ukrainian table in Translations. The German, French and Russian
        /// tables use the literal codes "de", "fr" and "ru" instead. Lookups use the default
        /// ordinal, case-sensitive string comparer, so "UK" would not find this table.
        /// </summary>
        public const string Ukrainian = "uk";

        /// <summary>
        /// The skill id is upper-cased with the invariant culture, so the key does not depend on
        /// the machine locale. For example, NameToken("TourDeForce") gives
        /// "CHAMBER_SKILL_TOURDEFORCE_NAME", and the survivor-pick id "TrademarkKit" gives
        /// "CHAMBER_SKILL_TRADEMARKKIT_NAME". Ids differing only by case map to the same key, and a
        /// null id throws when ToUpperInvariant is called.
        /// </summary>
        public static string NameToken(string skill) => Prefix + skill.ToUpperInvariant() + "_NAME";
        /// <summary>
        /// This builds keys with the same scheme as NameToken but with the "_DESC" suffix. For
        /// example, DescriptionToken("TdfShot") gives "CHAMBER_SKILL_TDFSHOT_DESC". A skill's name
        /// and description therefore always share one stem, as long as both calls pass the same id.
        /// </summary>
        public static string DescriptionToken(string skill) => Prefix + skill.ToUpperInvariant() + "_DESC";

        // Tooltip styling helpers. Unity rich text uses named styles (cIsDamage, cIsUtility,
        // cIsHealing, cKeywordName, cSub); a style must close with the tag, hence the wrappers.
        static string Pct(float coefficient) => (coefficient * 100f).ToString("0", CultureInfo.InvariantCulture) + "%";
        /// <summary>
        /// The "0.#" format keeps at most one decimal and drops a trailing zero: Num(61.2f) gives
        /// "61.2", Num(121.5f) gives "121.5" and Num(40f) gives "40". Invariant culture fixes the
        /// separator as '.', which NumC relies on when it swaps that character for a comma.
        /// </summary>
        static string Num(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>
        /// This builds on Pct and inserts a plain space before the percent sign, so 1.5f gives "150
        /// %". The German and French tables use it, while the English, Ukrainian and Russian tables
        /// call Pct directly and get "150%".
        /// </summary>
        static string PctSp(float coefficient) => Pct(coefficient).Replace("%", " %");

        // Uk/de/fr/ru write decimals with a comma.
        static string NumC(float value) => Num(value).Replace('.', ',');

        /// <summary>
        /// This wraps text in the damage style. The translations use it, but the English table
        /// writes the same tags inline, so changing the style name here does not reach English
        /// text.
        /// </summary>
        static string D(string text) => "<style=cIsDamage>" + text + "</style>";
        /// <summary>
        /// This is the utility-style counterpart of D, and the same split applies: the translated
        /// tables call U, while English writes cIsUtility tags by hand. No wrapper exists for the
        /// healing style, so every barrier line writes its cIsHealing tag inline.
        /// </summary>
        static string U(string text) => "<style=cIsUtility>" + text + "</style>";

        /// <summary>
        /// This produces two adjacent styled spans, the keyword name followed by its explanation,
        /// with nothing between them. For example, Keyword("Замедление", "Снижает скорость
        /// передвижения цели.") gives the Russian slow keyword entry.
        /// </summary>
        static string Keyword(string name, string text) => "<style=cKeywordName>" + name + "</style><style=cSub>" + text + "</style>";

        /// <summary>
        /// This property reads the coefficient from ChamberKit on each access, and every Tour De
        /// Force range uses it as its upper bound. The tables that use it are built only once, so a
        /// later change to that coefficient does not reach text that already exists. The lower
        /// bound is the literal 5f, so that side always reads "500%" (or "500 %" with PctSp).
        /// </summary>
        static float TdfMax => ChamberKit.TdfDamageCoefficient;

        // An intro, then gameplay tips joined with "< ! >" markers. The outro is a separate line.
        const string MainColor = "#CCD3E0";

        /// <summary>
        /// The output is the intro, then a colored block that opens with a blank line and the "&lt;
        /// ! &gt; " marker, then the tips joined by a blank line and another marker, then the
        /// closing color tag and a newline. With tips "A" and "B" the result is:
        /// intro&lt;color=#CCD3E0&gt;\n\n&lt; ! &gt; A\n\n&lt; ! &gt; B&lt;/color&gt;\n. With no
        /// tips, a lone marker still appears, because the first marker is written before the Join.
        /// </summary>
        static string Survivor(string intro, params string[] tips)
            => intro + "<color=" + MainColor + ">\n\n< ! > " + string.Join("\n\n< ! > ", tips) + "</color>\n";

        /// <summary>
        /// This is the English text, keyed by the token constants and the
        /// NameToken/DescriptionToken keys. Index initializers assign through the indexer, so a
        /// repeated key replaces the earlier value instead of throwing. The skill descriptions
        /// write their style tags inline rather than using D and U, and they format percentages
        /// with Pct, so 2.5f appears as "250%". The "Kit" and "TdfShot" entries hard-code their
        /// counts, durations and distances as literals, apart from the TdfMax upper bound. These
        /// literals must be kept in step with the same literals in every translated table.
        /// </summary>
        public static IReadOnlyDictionary<string, string> English { get; } = new Dictionary<string, string>
        {
            [BodyNameToken] = "Chamber",
            [SubtitleToken] = "The Weapons Designer",
            [SurvivorDescriptionToken] = Survivor(
                "Vincent Fabron, called Chamber, is a weapons designer who tests his own work in the field. " +
                "He decides the fight before it starts: a trap guards his flank, an anchor waits behind him, " +
                "and every shot is placed.",
                "Headhunter is Agile: keep shooting while you sprint between your trap and your anchor.",
                "Trademark slows whatever walks into it. Place one where you will be fighting, not where you are.",
                "Rendezvous brings you back to your anchor from anywhere in its range: place it first, then push forward.",
                "Tour De Force grows stronger with every weak-point hit on the same target. Keep firing at one enemy."),
            [OutroToken] = "..and so he left, with the planet's arsenal catalogued and his next collection already drawn.",
            [OutroFailureToken] =
                "..and so he vanished, his finest design left unfinished.",
            [HintScopeToken] = "Again: scope",
            [HintRecallToken] = "Hold: pick up",
            [PassiveNameToken] = "Master Marksman",
            [PassiveDescriptionToken] =
                "Chamber always carries the <style=cIsDamage>Headhunter</style> item, and nothing can take it from him. " +
                "His shots <style=cIsDamage>lose no damage over distance</style>."
            ,
            [NameToken("Headhunter")] = "Headhunter",
            [DescriptionToken("Headhunter")] =
                "<style=cIsUtility>Agile</style>. Fire a heavy pistol round for <style=cIsDamage>" + Pct(1.5f) + " damage</style>.",

            [NameToken("Trademark")] = "Trademark",
            [DescriptionToken("Trademark")] =
                "Place a trap that detonates for <style=cIsDamage>" + Pct(2.5f) + " damage</style> and <style=cIsUtility>slows</style> nearby enemies.",

            [NameToken("Rendezvous")] = "Rendezvous",
            [DescriptionToken("Rendezvous")] =
                "Place a <style=cIsUtility>teleport anchor</style>. Use again within " + Num(40f) + "m to <style=cIsUtility>teleport</style> back to it.",

            [NameToken("TourDeForce")] = "Tour De Force",
            [DescriptionToken("TourDeForce")] =
                "Fire a piercing sniper round for <style=cIsDamage>" + Pct(16f) + " damage</style> that <style=cIsUtility>slows</style>.",

            // Survivor-pick variants of the skill tooltips.
            [NameToken("TrademarkKit")] = "Trademark",
            [DescriptionToken("TrademarkKit")] =
                "Place a trap. When an enemy comes near, it makes a field that <style=cIsUtility>slows</style> "
                + "and deals <style=cIsDamage>" + Pct(1.7f) + " damage per second</style> for "
                + Num(6f) + "s. Triggers on-hit items. Holds "
                + 2 + " charges.",

            [NameToken("RendezvousKit")] = "Rendezvous",
            [DescriptionToken("RendezvousKit")] =
                "Place a <style=cIsUtility>teleport anchor</style> up to " + Num(61.2f) +
                "m away. Use again within " + Num(121.5f) +
                "m to <style=cIsUtility>teleport</style> to it. Arrival grants a <style=cIsHealing>" +
                Pct(0.1f) + " barrier</style> that fades over " +
                Num(3f) + "s.",

            [NameToken("TourDeForceKit")] = "Tour De Force",
            [DescriptionToken("TourDeForceKit")] =
                "Equip a piercing sniper rifle: <style=cIsDamage>" + 5
                + " shots</style> for <style=cIsDamage>" + Pct(5f) + "-" + Pct(TdfMax)
                + " damage</style>, more on weak points and at range. Kills leave a <style=cIsUtility>slowing field</style>.",

            [NameToken("TdfShot")] = "Tour De Force",
            [DescriptionToken("TdfShot")] =
                "Fire the sniper rifle for <style=cIsDamage>" + Pct(5f) + "-" + Pct(TdfMax)
                + " damage</style>, more on weak points and at range.",

            // Shared keyword tooltip: one definition, theme colors.
            [SlowKeyword] = "<style=cKeywordName>Slowing</style><style=cSub>Reduces the target's movement speed.</style>",
        };

        /// <summary>
        /// This maps a language code to that language's table. The outer and inner tables are
        /// exposed only through IReadOnlyDictionary, so callers get lookups but no mutation
        /// methods. Each inner table repeats the English key set and builds its markup through D, U
        /// and Keyword. German and French format percentages with PctSp, while Ukrainian and
        /// Russian use Pct. All four translated tables format decimals with NumC, so 61.2f appears
        /// as "61,2". Only the Ukrainian table adds the "KEYWORD_AGILE" and "KEYWORD_WEAKPOINT"
        /// entries. The English table and the other three translations have no entries under those
        /// keys.
        /// </summary>
        public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Translations { get; } =
            new Dictionary<string, IReadOnlyDictionary<string, string>>
            {
                [Ukrainian] = new Dictionary<string, string>
                {
                    [BodyNameToken] = "Chamber",
                    [SubtitleToken] = "Конструктор зброї",
                    [SurvivorDescriptionToken] = Survivor(
                        "Венсан Фаброн на прізвисько Chamber — конструктор зброї, який сам випробовує свої розробки в бою. " +
                        "Він вирішує сутичку ще до її початку: пастка стереже фланг, якір чекає позаду, а кожен постріл вивірений.",
                        "«Мисливець за головами» можна використовувати на бігу: стріляйте, перебігаючи між пасткою та якорем.",
                        "«Торгова марка» сповільнює кожного, хто в неї потрапить. Ставте її там, де битиметеся, а не там, де стоїте.",
                        "«Рандеву» повертає вас до якоря з будь-якої точки в його радіусі: спершу поставте якір, потім ідіть уперед.",
                        "«Тур де форс» сильнішає з кожним влучанням в уразливе місце тієї самої цілі. Стріляйте по одному ворогу."),
                    [OutroToken] = "...і так він пішов, занісши арсенал планети до каталогу й уже накресливши наступну колекцію.",
                    [OutroFailureToken] =
                        "...і так він зник, залишивши свою найкращу розробку незавершеною.",
                    [HintScopeToken] = "Ще раз: приціл",
                    [HintRecallToken] = "Утримуй: забрати",
                    [PassiveNameToken] = "Майстер-стрілець",
                    [PassiveDescriptionToken] =
                        "Chamber завжди має предмет " + D("Headhunter") + ", і ніщо не може його забрати. " +
                        "Його постріли " + D("не втрачають урону з відстанню") + "."
                    ,
                    [NameToken("Headhunter")] = "Мисливець за головами",
                    [DescriptionToken("Headhunter")] =
                        U("Рухливість") + ". Постріл з важкого пістолета, що завдає " + D(Pct(1.5f) + " шкоди") + ".",

                    [NameToken("Trademark")] = "Торгова марка",
                    [DescriptionToken("Trademark")] =
                        "Встановлює пастку, яка вибухає, завдаючи " + D(Pct(2.5f) + " шкоди") + ", і " + U("сповільнює") + " ворогів поблизу.",

                    [NameToken("Rendezvous")] = "Рандеву",
                    [DescriptionToken("Rendezvous")] =
                        "Встановлює " + U("якір телепорту") + ". Використайте ще раз у межах " + NumC(40f) + " м, щоб " + U("телепортуватися") + " до нього.",

                    [NameToken("TourDeForce")] = "Тур де форс",
                    [DescriptionToken("TourDeForce")] =
                        "Бронебійний постріл зі снайперської гвинтівки, що завдає " + D(Pct(16f) + " шкоди") + " і " + U("сповільнює") + ".",

                    [NameToken("TrademarkKit")] = "Торгова марка",
                    [DescriptionToken("TrademarkKit")] =
                        "Встановлює пастку. Коли ворог підходить близько, вона створює поле, яке " + U("сповільнює") +
                        " і завдає " + D(Pct(1.7f) + " шкоди за секунду") + " протягом " + NumC(6f) +
                        " с. Активує ефекти предметів. Заряди: " + 2 + ".",
                    [NameToken("RendezvousKit")] = "Рандеву",
                    [DescriptionToken("RendezvousKit")] =
                        "Встановлює " + U("якір телепорту") + " на відстані до " + NumC(61.2f) +
                        " м. Використайте ще раз у межах " + NumC(121.5f) +
                        " м, щоб " + U("телепортуватися") + " до нього. Після телепорту дає <style=cIsHealing>бар'єр " +
                        Pct(0.1f) + "</style>, що зникає за " + NumC(3f) + " с.",
                    [NameToken("TourDeForceKit")] = "Тур де форс",
                    [DescriptionToken("TourDeForceKit")] =
                        "Дістає бронебійну снайперську гвинтівку: " + D("пострілів: " + 5) +
                        ", кожен на " + D(Pct(5f) + "-" + Pct(TdfMax) + " шкоди") +
                        ": більше за влучання в уразливі місця і на відстані. Вбивство залишає " + U("сповільнювальне поле") + ".",
                    [NameToken("TdfShot")] = "Тур де форс",
                    [DescriptionToken("TdfShot")] =
                        "Постріл зі снайперської гвинтівки на " + D(Pct(5f) + "-" + Pct(TdfMax) + " шкоди") + ": більше за влучання в уразливі місця і на відстані.",
                    [SlowKeyword] = Keyword("Сповільнення", "Зменшує швидкість руху цілі."),
                    ["KEYWORD_AGILE"] = Keyword("Рухливість", "Навичку можна використовувати на бігу."),
                    ["KEYWORD_WEAKPOINT"] = Keyword("Уразливе місце", "Частини ворогів, що містять " + D("уразливі місця") + ". Влучання в " + D("уразливе місце") + " гарантує " + D("критичний удар") + "."),
                },
                ["de"] = new Dictionary<string, string>
                {
                    [BodyNameToken] = "Chamber",
                    [SubtitleToken] = "Der Waffendesigner",
                    [SurvivorDescriptionToken] = Survivor(
                        "Vincent Fabron, genannt Chamber, ist ein Waffendesigner, der seine Arbeit selbst im Feld erprobt. " +
                        "Er entscheidet den Kampf, bevor er beginnt: Eine Falle sichert seine Flanke, ein Anker wartet hinter ihm, " +
                        "und jeder Schuss sitzt.",
                        "Headhunter ist flink: Schieße weiter, während du zwischen Falle und Anker sprintest.",
                        "Markenzeichen verlangsamt alles, was hineinläuft. Platziere es dort, wo du kämpfen wirst, nicht dort, wo du stehst.",
                        "Rendezvous bringt dich von überall in seiner Reichweite zu deinem Anker zurück: erst platzieren, dann vorrücken.",
                        "Tour de Force wird mit jedem Schwachpunkttreffer am selben Ziel stärker. Bleib auf einem Gegner."),
                    [OutroToken] = "… und so ging er hinfort, das Arsenal des Planeten katalogisiert und seine nächste Kollektion bereits entworfen.",
                    [OutroFailureToken] =
                        "… und so verschwand er, sein bestes Design unvollendet.",
                    [HintScopeToken] = "Erneut: Zielfernrohr",
                    [HintRecallToken] = "Halten: aufheben",
                    [PassiveNameToken] = "Meisterschütze",
                    [PassiveDescriptionToken] =
                        "Chamber trägt immer den Gegenstand " + D("Headhunter") + ", den ihm nichts nehmen kann. " +
                        "Seine Schüsse " + D("verlieren auf Distanz keinen Schaden") + "."
                    ,
                    [NameToken("Headhunter")] = "Headhunter",
                    [DescriptionToken("Headhunter")] =
                        U("Flink") + ". Feuere eine schwere Pistolenkugel ab, die " + D(PctSp(1.5f) + " Schaden") + " verursacht.",

                    [NameToken("Trademark")] = "Markenzeichen",
                    [DescriptionToken("Trademark")] =
                        "Platziere eine Falle, die explodiert, " + D(PctSp(2.5f) + " Schaden") + " verursacht und nahe Gegner " + U("verlangsamt") + ".",

                    [NameToken("Rendezvous")] = "Rendezvous",
                    [DescriptionToken("Rendezvous")] =
                        "Platziere einen " + U("Teleportanker") + ". Setze die Fähigkeit innerhalb von " + NumC(40f) + " m erneut ein, um dich zu ihm zu " + U("teleportieren") + ".",

                    [NameToken("TourDeForce")] = "Tour de Force",
                    [DescriptionToken("TourDeForce")] =
                        "Feuere ein durchdringendes Scharfschützengeschoss ab, das " + D(PctSp(16f) + " Schaden") + " verursacht und " + U("verlangsamt") + ".",

                    [NameToken("TrademarkKit")] = "Markenzeichen",
                    [DescriptionToken("TrademarkKit")] =
                        "Platziere eine Falle. Nähert sich ein Gegner, erzeugt sie ein Feld, das " + U("verlangsamt") +
                        " und " + NumC(6f) + " s lang " + D(PctSp(1.7f) + " Schaden pro Sekunde") +
                        " verursacht. Löst Treffereffekte aus. " + 2 + " Ladungen.",
                    [NameToken("RendezvousKit")] = "Rendezvous",
                    [DescriptionToken("RendezvousKit")] =
                        "Platziere einen " + U("Teleportanker") + " in bis zu " + NumC(61.2f) +
                        " m Entfernung. Setze die Fähigkeit innerhalb von " + NumC(121.5f) +
                        " m erneut ein, um dich zu ihm zu " + U("teleportieren") + ". Bei Ankunft erhältst du eine <style=cIsHealing>" +
                        PctSp(0.1f) + " Barriere</style>, die in " +
                        NumC(3f) + " s verfällt.",
                    [NameToken("TourDeForceKit")] = "Tour de Force",
                    [DescriptionToken("TourDeForceKit")] =
                        "Rüste ein durchdringendes Scharfschützengewehr aus: " + D(5 + " Schüsse") +
                        " mit " + D(PctSp(5f) + "-" + PctSp(TdfMax) + " Schaden") +
                        ", mehr bei Schwachpunkttreffern und auf Distanz. Kills hinterlassen ein " + U("verlangsamendes Feld") + ".",
                    [NameToken("TdfShot")] = "Tour de Force",
                    [DescriptionToken("TdfShot")] =
                        "Feuere das Scharfschützengewehr ab: " + D(PctSp(5f) + "-" + PctSp(TdfMax) + " Schaden") + ", mehr bei Schwachpunkttreffern und auf Distanz.",
                    [SlowKeyword] = Keyword("Verlangsamung", "Verringert die Bewegungsgeschwindigkeit des Ziels."),
                },
                ["fr"] = new Dictionary<string, string>
                {
                    [BodyNameToken] = "Chamber",
                    [SubtitleToken] = "Le Concepteur d'armes",
                    [SurvivorDescriptionToken] = Survivor(
                        "Vincent Fabron, dit Chamber, est un concepteur d'armes qui teste lui-même ses créations sur le terrain. " +
                        "Il décide de l'issue du combat avant qu'il ne commence : un piège garde son flanc, une ancre l'attend derrière " +
                        "lui, et chaque tir est calculé.",
                        "Chasseur de têtes est Agile : continuez à tirer en courant entre votre piège et votre ancre.",
                        "Marque déposée ralentit tout ce qui y entre. Posez-la là où vous allez combattre, pas là où vous êtes.",
                        "Rendez-vous vous ramène à votre ancre depuis n'importe quel point de sa portée : posez-la d'abord, puis avancez.",
                        "Tour de force gagne en puissance à chaque tir sur un point faible de la même cible. Concentrez-vous sur un seul ennemi."),
                    [OutroToken] = "... et c'est ainsi qu'il partit, l'arsenal de la planète catalogué et sa prochaine collection déjà dessinée.",
                    [OutroFailureToken] =
                        "... et c'est ainsi qu'il disparut, laissant inachevée sa plus belle création.",
                    [HintScopeToken] = "Encore : lunette",
                    [HintRecallToken] = "Maintenir : reprendre",
                    [PassiveNameToken] = "Tireur d'élite",
                    [PassiveDescriptionToken] =
                        "Chamber porte toujours l'objet " + D("Headhunter") + ", que rien ne peut lui retirer. " +
                        "Ses tirs " + D("ne perdent pas de dégâts avec la distance") + "."
                    ,
                    [NameToken("Headhunter")] = "Chasseur de têtes",
                    [DescriptionToken("Headhunter")] =
                        U("Agile") + ". Tire une balle de pistolet lourd qui inflige " + D(PctSp(1.5f) + " de dégâts") + ".",

                    [NameToken("Trademark")] = "Marque déposée",
                    [DescriptionToken("Trademark")] =
                        "Pose un piège qui explose en infligeant " + D(PctSp(2.5f) + " de dégâts") + " et " + U("ralentit") + " les ennemis proches.",

                    [NameToken("Rendezvous")] = "Rendez-vous",
                    [DescriptionToken("Rendezvous")] =
                        "Pose une " + U("ancre de téléportation") + ". Réutilisez la compétence à moins de " + NumC(40f) + " m pour vous y " + U("téléporter") + ".",

                    [NameToken("TourDeForce")] = "Tour de force",
                    [DescriptionToken("TourDeForce")] =
                        "Tire une balle de sniper perforante qui inflige " + D(PctSp(16f) + " de dégâts") + " et " + U("ralentit") + ".",

                    [NameToken("TrademarkKit")] = "Marque déposée",
                    [DescriptionToken("TrademarkKit")] =
                        "Pose un piège. Quand un ennemi approche, il crée une zone qui " + U("ralentit") +
                        " et inflige " + D(PctSp(1.7f) + " de dégâts par seconde") + " pendant " + NumC(6f) +
                        " s. Déclenche les effets d'objets. " + 2 + " charges.",
                    [NameToken("RendezvousKit")] = "Rendez-vous",
                    [DescriptionToken("RendezvousKit")] =
                        "Pose une " + U("ancre de téléportation") + " jusqu'à " + NumC(61.2f) +
                        " m. Réutilisez la compétence à moins de " + NumC(121.5f) +
                        " m pour vous y " + U("téléporter") + ". À l'arrivée, octroie une <style=cIsHealing>barrière de " +
                        PctSp(0.1f) + "</style> qui disparaît en " +
                        NumC(3f) + " s.",
                    [NameToken("TourDeForceKit")] = "Tour de force",
                    [DescriptionToken("TourDeForceKit")] =
                        "Équipe un fusil de sniper perforant : " + D(5 + " tirs") +
                        " à " + D(PctSp(5f) + "-" + PctSp(TdfMax) + " de dégâts") +
                        ", plus sur les points faibles et à distance. Les éliminations laissent une " + U("zone ralentissante") + ".",
                    [NameToken("TdfShot")] = "Tour de force",
                    [DescriptionToken("TdfShot")] =
                        "Tire avec le fusil de sniper : " + D(PctSp(5f) + "-" + PctSp(TdfMax) + " de dégâts") + ", plus sur les points faibles et à distance.",
                    [SlowKeyword] = Keyword("Ralentissement", "Réduit la vitesse de déplacement de la cible."),
                },
                ["ru"] = new Dictionary<string, string>
                {
                    [BodyNameToken] = "Chamber",
                    [SubtitleToken] = "Конструктор оружия",
                    [SurvivorDescriptionToken] = Survivor(
                        "Венсан Фаброн по прозвищу Chamber — конструктор оружия, который сам испытывает свои разработки в бою. " +
                        "Он решает исход схватки ещё до её начала: ловушка стережёт фланг, якорь ждёт позади, а каждый выстрел выверен.",
                        "«Охотник за головами» можно использовать на бегу: стреляйте, перебегая между ловушкой и якорем.",
                        "«Торговая марка» замедляет всех, кто в неё попадёт. Ставьте её там, где будете сражаться, а не там, где стоите.",
                        "«Рандеву» возвращает вас к якорю из любой точки в его радиусе: сначала поставьте якорь, затем идите вперёд.",
                        "«Тур де форс» усиливается с каждым попаданием в уязвимое место одной и той же цели. Стреляйте по одному врагу."),
                    [OutroToken] = "...и он ушел, внеся арсенал планеты в каталог и уже начертив следующую коллекцию.",
                    [OutroFailureToken] =
                        "...и он исчез, так и не завершив свою лучшую разработку.",
                    [HintScopeToken] = "Ещё раз: прицел",
                    [HintRecallToken] = "Удерживай: забрать",
                    [PassiveNameToken] = "Мастер-стрелок",
                    [PassiveDescriptionToken] =
                        "У Chamber всегда есть предмет " + D("Headhunter") + ", и ничто не может его отнять. " +
                        "Его выстрелы " + D("не теряют урона с расстоянием") + "."
                    ,
                    [NameToken("Headhunter")] = "Охотник за головами",
                    [DescriptionToken("Headhunter")] =
                        U("Подвижность") + ". Выстрел из тяжёлого пистолета, наносящий " + D(Pct(1.5f) + " урона") + ".",

                    [NameToken("Trademark")] = "Торговая марка",
                    [DescriptionToken("Trademark")] =
                        "Устанавливает ловушку, которая взрывается, нанося " + D(Pct(2.5f) + " урона") + ", и " + U("замедляет") + " врагов поблизости.",

                    [NameToken("Rendezvous")] = "Рандеву",
                    [DescriptionToken("Rendezvous")] =
                        "Устанавливает " + U("якорь телепорта") + ". Используйте снова в пределах " + NumC(40f) + " м, чтобы " + U("телепортироваться") + " к нему.",

                    [NameToken("TourDeForce")] = "Тур де форс",
                    [DescriptionToken("TourDeForce")] =
                        "Бронебойный выстрел из снайперской винтовки, наносящий " + D(Pct(16f) + " урона") + " и " + U("замедляющий") + " цель.",

                    [NameToken("TrademarkKit")] = "Торговая марка",
                    [DescriptionToken("TrademarkKit")] =
                        "Устанавливает ловушку. Когда враг подходит близко, она создаёт поле, которое " + U("замедляет") +
                        " и наносит " + D(Pct(1.7f) + " урона в секунду") + " в течение " + NumC(6f) +
                        " с. Активирует эффекты предметов. Заряды: " + 2 + ".",
                    [NameToken("RendezvousKit")] = "Рандеву",
                    [DescriptionToken("RendezvousKit")] =
                        "Устанавливает " + U("якорь телепорта") + " на расстоянии до " + NumC(61.2f) +
                        " м. Используйте снова в пределах " + NumC(121.5f) +
                        " м, чтобы " + U("телепортироваться") + " к нему. После телепорта даёт <style=cIsHealing>барьер " +
                        Pct(0.1f) + "</style>, исчезающий за " + NumC(3f) + " с.",
                    [NameToken("TourDeForceKit")] = "Тур де форс",
                    [DescriptionToken("TourDeForceKit")] =
                        "Достаёт бронебойную снайперскую винтовку: " + D("выстрелов: " + 5) +
                        ", каждый на " + D(Pct(5f) + "-" + Pct(TdfMax) + " урона") +
                        ": больше за попадания в уязвимые места и на расстоянии. Убийство оставляет " + U("замедляющее поле") + ".",
                    [NameToken("TdfShot")] = "Тур де форс",
                    [DescriptionToken("TdfShot")] =
                        "Выстрел из снайперской винтовки на " + D(Pct(5f) + "-" + Pct(TdfMax) + " урона") + ": больше за попадания в уязвимые места и на расстоянии.",
                    [SlowKeyword] = Keyword("Замедление", "Снижает скорость передвижения цели."),
                },
            };
    }
}

/*
 * Holds the static lookup tables and per-instance fields that GameHud's other parts read and
 * write. The tables give Russian display names, short labels and colours for seven battalion types
 * and fourteen equipment types, eight stat names, and fixed option lists for treaty terms. The
 * widget arrays have the same lengths as the tables beside them (7, 8 and 14 slots) and hold
 * cached references for each panel. Selection fields start at -1 or CountryId.None, and key
 * strings start empty. PactText is the only method; it turns a pact answer into a player-facing
 * message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Clipper2Lib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Frontline.Core.Sim;
using Frontline.Core.World;
using Frontline.Game.Ui;

namespace Frontline.Game
{
    public sealed partial class GameHud : MonoBehaviour
    {
        /// <summary>
        /// Starts as an empty string rather than null, and only GameHud itself can change it.
        /// </summary>
        public string InfoActionLabel { get; private set; } = "";

        /// <summary>
        /// Has 14 entries, the same count as EquipmentShort and the 14-slot arrays below such as
        /// _needIcon and _stStock, so these lengths have to grow together.
        /// </summary>
        public static readonly string[] EquipmentNames =
            { "Стрелковое оружие", "БМП/БТР", "Танки", "Артиллерия", "ЗРК", "Бронеавтомобили",
              "Ударные дроны", "Крылатые ракеты", "Баллистические ракеты", "Зенитные ракеты",
              "Истребители", "Штурмовики", "Бомбардировщики", "Самолёты-разведчики" };

        /// <summary>
        /// Has seven entries, matching BattalionShort, BattalionColors, _draftCounts, _batSteppers
        /// and _compSegs.
        /// </summary>
        public static readonly string[] BattalionNames =
            { "Пехотный", "Мотострелковый", "Танковый", "Артиллерийский", "Зенитный", "Разведывательный", "Инженерный" };

        private static readonly string[] BattalionShort = { "пех", "мех", "тнк", "арт", "зен", "раз", "инж" };

        private static readonly string[] EquipmentShort =
            { "СО", "БМП", "Танки", "Арт.", "ЗРК", "БА", "Дроны", "КР", "БР", "ЗУР", "Ист.", "Шт.", "Бомб.", "Разв." };

        /// <summary>
        /// A single shared ru-RU culture, built once for the whole type.
        /// </summary>
        static readonly CultureInfo RuC = new CultureInfo("ru-RU");

        /// <summary>
        /// Each Color32 is converted to a float Color when it is stored; for example, 124 becomes
        /// about 0.486. The trailing comments show that the order follows BattalionShort.
        /// </summary>
        static readonly Color[] BattalionColors =
        {
            new Color32(124, 139, 158, 255), // пех
            new Color32(110, 156, 122, 255), // мех
            new Color32(181, 139,  92, 255), // тнк
            new Color32(162, 107, 107, 255), // арт
            new Color32( 94, 159, 176, 255), // зен
            new Color32(179, 162,  94, 255), // раз
            new Color32(140, 122, 168, 255), // инж
        };

        /// <summary>
        /// Eight labels, one per slot of _statVal and _statBar.
        /// </summary>
        static readonly string[] StatNames =
            { "Мягкая атака", "Твёрдая атака", "Оборона", "Прорыв", "Броня", "Бронепробитие", "Бронированность", "Скорость" };

        private int _strikeCount = 6;
        private string _strikeResult = "";
        /// <summary>
        /// Starts at -1, which is never a valid array index.
        /// </summary>
        private int _draftTemplateId = -1;
        private string _draftName = "";
        private readonly int[] _draftCounts = new int[7];
        private string _armyResult = "";
        private readonly RectTransform[] _armyPages = new RectTransform[4];
        private string _tplKey = "";
        private readonly List<KeyValuePair<int, UiInteractive>> _tplRows = new();
        private readonly StepperRef[] _batSteppers = new StepperRef[7];
        private readonly UiShape[] _compSegs = new UiShape[7];
        private readonly TextMeshProUGUI[] _statVal = new TextMeshProUGUI[8];
        private readonly UiFactory.BarRef[] _statBar = new UiFactory.BarRef[8];
        private readonly Image[] _needIcon = new Image[14];
        private readonly TextMeshProUGUI[] _needName = new TextMeshProUGUI[14];
        private readonly TextMeshProUGUI[] _needVal = new TextMeshProUGUI[14];
        private readonly TextMeshProUGUI[] _costVal = new TextMeshProUGUI[4];
        private string _statusShown = "";
        private readonly TextMeshProUGUI[] _stStock = new TextMeshProUGUI[14];
        private readonly TextMeshProUGUI[] _stMissing = new TextMeshProUGUI[14];
        private readonly TextMeshProUGUI[] _stOutput = new TextMeshProUGUI[14];
        private readonly TextMeshProUGUI[] _stCost = new TextMeshProUGUI[14];
        private readonly StepperRef[] _stShare = new StepperRef[14];
        private readonly UiShape[] _stShareBar = new UiShape[14];
        private readonly TextMeshProUGUI[] _stSharePct = new TextMeshProUGUI[14];
        private string _trainKey = "";
        /// <summary>
        /// Pairs each DivisionTraining with both its progress bar and its text label, so one list
        /// entry holds a whole row.
        /// </summary>
        private readonly List<KeyValuePair<DivisionTraining, KeyValuePair<UiFactory.BarRef, TextMeshProUGUI>>> _trainRows = new();
        private string _avKey = "";
        private readonly List<KeyValuePair<int, UiInteractive>> _wingRows = new();
        private int _selectedWing = -1;
        private string _aviationMessage = "";
        private readonly RectTransform[] _courtPages = new RectTransform[3];
        /// <summary>
        /// One key string for each of the three court pages.
        /// </summary>
        private readonly string[] _courtKeys = new string[3];
        private readonly List<Action> _courtLive = new();
        private CountryId _courtTarget = CountryId.None;
        private string _courtMsg = "";
        private int _marryOwn = -1;
        private int _marryTheirs = -1;
        private readonly CountryAction[] _countryActions = new CountryAction[3];
        private CountryId _countryOther = CountryId.None;
        private string _countryMessage = "";
        private CountryId _treatyOther = CountryId.None;
        private int _selectedDistrict = -1;
        private string _editorMessage = "";
        /// <summary>
        /// Paths64 is a list type in Clipper2 without value equality, so this dictionary matches
        /// keys by instance, not by geometry.
        /// </summary>
        private readonly Dictionary<Paths64, int> _districtCities = new();

        /// <summary>
        /// Each of these option tables offers its values in the order written. NapYearsCycle begins
        /// with 0.
        /// </summary>
        private static readonly int[] ReparationDays = { 90, 180, 365 };
        private static readonly int[] DmzWidths = { 10, 25, 50 };
        private static readonly int[] DmzTerms = { 6, 12, 24 };
        private static readonly int[] NapYearsCycle = { 0, 1, 2, 5 };
        private static readonly int[] ArmyTerms = { 12, 24, 36 };
        // Родительный падеж месяца.
        private static readonly string[] Months =
            { "января", "февраля", "марта", "апреля", "мая", "июня", "июля", "августа", "сентября", "октября", "ноября", "декабря" };

        /// <summary>
        /// Rejected, Accepted and Pending each get their own text. Any other PactAnswer value falls
        /// through to the default "not possible right now" message.
        /// </summary>
        internal static string PactText(PactAnswer a)
        {
            switch (a)
            {
                case PactAnswer.Rejected:
                    return "Они отказались";
                case PactAnswer.Accepted:
                    return "Они согласились";
                case PactAnswer.Pending:
                    return "Предложение отправлено";
                default:
                    return "Сейчас это невозможно";
            }
        }

        /// <summary>
        /// One row of the district list kept in _trRows: its interactive element and its segmented
        /// action control.
        /// </summary>
        private sealed class DistrictRow
        {
            public UiInteractive Ui;
            public SegmentedRef Action;
        }

        /// <summary>
        /// None is 0, so every slot of a new CountryAction array, such as _countryActions, starts
        /// as None.
        /// </summary>
        private enum CountryAction
        {
            None = 0,
            DeclareWar = 1,
            BreakPactAndDeclare = 2,
            ProposeAlliance = 3,
            BreakAlliance = 4,
            ProposeCeasefire = 5,
            PeaceTreaty = 6,
            ResumeWar = 7,
        }

        /// <summary>
        /// Starts at -1, a value that no valid index takes.
        /// </summary>
        private int _lastPlayer = -1;
        private string _toastShown = "";
        private string _countryKey = "";
        private readonly List<Action> _countryLive = new();
        private readonly UiInteractive[] _weaponCards = new UiInteractive[3];
        private readonly TextMeshProUGUI[] _weaponStock = new TextMeshProUGUI[3];
        private readonly TextMeshProUGUI[] _weaponName = new TextMeshProUGUI[3];
        private readonly Image[] _weaponIcon = new Image[3];

        /// <summary>
        /// Five chip buttons.
        /// </summary>
        private readonly TextButtonRef[] _chips = new TextButtonRef[5];

        private string _launchReason = "";

        /// <summary>
        /// The trade panel opens on Crude. _tradeRowsFor starts at -1.
        /// </summary>
        private TradeGood _tradeGood = TradeGood.Crude;
        private readonly List<Action> _tradeLive = new();
        private readonly List<GameObject> _tradeRows = new();
        private int _tradeRowsFor = -1;

        private readonly List<CountryId> _candA = new();
        private readonly List<CountryId> _candB = new();

        private readonly TextButtonRef[] _trPresets = new TextButtonRef[3];
        private readonly List<DistrictRow> _trRows = new();
        private string _trListKey = "";
        private int _hoverDistrict = -1; // округ под курсором
        /// <summary>
        /// Twelve term rows, each with a name, a value and a two-sided bar at the same index.
        /// </summary>
        private readonly TextMeshProUGUI[] _termName = new TextMeshProUGUI[12];
        private readonly TextMeshProUGUI[] _termValue = new TextMeshProUGUI[12];
        private readonly UiFactory.BipolarRef[] _termBar = new UiFactory.BipolarRef[12];
        /// <summary>
        /// Starts negative, a value no real layout height takes.
        /// </summary>
        private float _trLayoutHeight = -1f;

        /// <summary>
        /// Pairs each proposal with the delegate attached to its card.
        /// </summary>
        private readonly List<KeyValuePair<Proposal, Action>> _trayCards = new();

        private string _trayIds = "";
    }
}

/*
 * Builds the Russian text the interface shows for buildings, cities and bridges from static rule
 * tables and live simulation queries. Small helpers format numbers and map building types,
 * categories and city kinds to names, icons, power figures and descriptions. Effects and
 * Requirements fill caller-supplied lists. The three Describe overloads each clear and refill one
 * InfoModel: title, owner, coloured status, then rows that mix rule constants with the object's
 * live health, power ratio, progress and counts. The same block serves the tooltip and the
 * overview.
 */
namespace Frontline.Game.Ui;

using System;
using System.Globalization;
using Frontline.Core.Sim;
using Frontline.Core.World;
using UnityEngine;

/// <summary>
/// Свойства зданий для интерфейса: названия, иконки, категории, строчки сведений. Всё по
/// симу и зданию — одна по́дача для панели, обзора и подсказки.
/// </summary>
public static class BuildingFacts
{
    // Группы русских цифр пробелом — привычно глазу, не раздувает строку.
    private static readonly NumberFormatInfo Nf = new NumberFormatInfo
    {
        NumberGroupSeparator = " ",
        NumberDecimalSeparator = ",",
    };

    /// <summary>
    /// Rounds to a whole number, then groups thousands with spaces. Math.Round uses banker's
    /// rounding, so 2.5 becomes "2" and 1234567.4 becomes "1 234 567".
    /// </summary>
    public static string Num(double v) => Math.Round(v).ToString("N0", Nf);

    /// <summary>
    /// Keeps at most two decimals with a comma and no thousands grouping: 0.75 gives "0,75", 1.5
    /// gives "1,5" and 2.0 gives "2".
    /// </summary>
    public static string Dec(double v) => v.ToString("0.##", Nf);

    /// <summary>Русское название здания — то же, что шло в построении.</summary>
    public static string Name(BuildingType t) => BuildPlacement.BuildingName(t);

    /// <summary>
    /// Any type not listed here, including Airfield, gets the airfield icon.
    /// </summary>
    public static IconAtlas.Icon IconOf(BuildingType t) => t switch
    {
        BuildingType.Factory => IconAtlas.Icon.Factory,
        BuildingType.Base => IconAtlas.Icon.Base,
        BuildingType.Checkpoint => IconAtlas.Icon.Checkpoint,
        BuildingType.Radar => IconAtlas.Icon.Radar,
        BuildingType.PowerPlant => IconAtlas.Icon.PowerPlant,
        BuildingType.OilWell => IconAtlas.Icon.OilWell,
        BuildingType.Refinery => IconAtlas.Icon.Refinery,
        BuildingType.SamShort => IconAtlas.Icon.SamShort,
        BuildingType.SamLong => IconAtlas.Icon.SamLong,
        _ => IconAtlas.Icon.Airfield,
    };

    /// <summary>
    /// Any category other than Military or Economy falls to the air-defence-and-reconnaissance
    /// label.
    /// </summary>
    public static string CategoryName(UiTheme.Category c) => c switch
    {
        UiTheme.Category.Military => "Военные",
        UiTheme.Category.Economy => "Экономика",
        _ => "ПВО и разведка",
    };

    /// <summary>
    /// Passes straight through to EconomyRules, so the panel shows the same cost the economy
    /// charges.
    /// </summary>
    public static double Cost(BuildingType t) => EconomyRules.BuildingCost(t);

    /// <summary>
    /// Build time in days, taken from EconomyRules unchanged.
    /// </summary>
    public static double Days(BuildingType t) => EconomyRules.BuildingDays(t);

    /// <summary>Потребление/дефицит мощности здания: ТЭС — плюс, остальные — минус.</summary>
    public static double PowerMw(BuildingType t) => t switch
    {
        BuildingType.PowerPlant => InfraRules.PlantMegawatts,
        BuildingType.Factory => -InfraRules.FactoryMegawatts,
        BuildingType.Refinery => -InfraRules.RefineryMegawatts,
        BuildingType.Airfield => -InfraRules.AirfieldMegawatts,
        BuildingType.Radar or BuildingType.SamShort or BuildingType.SamLong => -InfraRules.RadarMegawatts,
        _ => 0,
    };

    /// <summary>Длинное однострочное пояснение — для подсказки и обзора.</summary>
    public static string Description(BuildingType t) => t switch
    {
        BuildingType.Factory => "Даёт деньги и очки производства, нужен для выпуска дивизий.",
        BuildingType.Base => "Снабжает войска вокруг и ускоряет пополнение; точка выпуска дивизий и запуска дронов.",
        BuildingType.Checkpoint => "Контролирует границу, замедляет врага и расширяет обзор.",
        BuildingType.Radar => "Обнаруживает цели далеко за линией фронта и открывает карту.",
        BuildingType.PowerPlant => "Вырабатывает электроэнергию для городов и зданий сети.",
        BuildingType.OilWell => "Добывает нефть на месторождении.",
        BuildingType.Refinery => "Перерабатывает нефть в топливо для армии.",
        BuildingType.SamShort => "Сбивает дроны и ракеты на малой дальности.",
        BuildingType.SamLong => "Прикрывает большой район; с радаром достаёт на полную дальность.",
        _ => "Базирует авиаполки и запускает ракеты.",
    };

    /// <summary>Числовые строчки «что даёт» — свои для каждого типа.</summary>
    public static void Effects(BuildingType t, System.Collections.Generic.List<InfoRow> rows)
    {
        // The list is reused by callers, so it is emptied first. A type with no case below returns
        // an empty list.
        rows.Clear();
        switch (t)
        {
            case BuildingType.Factory:
                // These are rule constants, not live values. Describe shows live figures for the
                // types that have them and falls back here only for the others.
                rows.Add(new InfoRow("Производство",
                    "+" + Num(EconomyRules.FactoryProductionPerDay) + "/день"));
                rows.Add(new InfoRow("Доход",
                    "+" + Dec(EconomyRules.FactoryMoneyPerDay) + " млн/день"));
                break;
            case BuildingType.Base:
                // Range numbers go through Num and are shown as whole kilometres.
                rows.Add(new InfoRow("Снабжение", Num(EconomyRules.BaseSupplyRadiusKm) + " км"));
                rows.Add(new InfoRow("Пополнение",
                    "×" + Num(EconomyRules.BaseReinforceMultiplier) + " в " +
                    Num(EconomyRules.BaseReinforceRadiusKm) + " км"));
                rows.Add(new InfoRow("Обзор", Num(EconomyRules.BaseVisionKm) + " км"));
                break;
            // The slow factor uses Dec because it is a fraction; rounding it to a whole number
            // would lose it.
            case BuildingType.Checkpoint:
                rows.Add(new InfoRow("Замедление врага",
                    "×" + Dec(EconomyRules.CheckpointSlowFactor) + " в " +
                    Num(EconomyRules.CheckpointSlowRadiusKm) + " км"));
                rows.Add(new InfoRow("Обзор", Num(EconomyRules.CheckpointVisionKm) + " км"));
                break;
            case BuildingType.Radar:
                rows.Add(new InfoRow("Обзор", Num(EconomyRules.RadarVisionKm) + " км"));
                break;
            case BuildingType.PowerPlant:
                // Nameplate output at full health. Describe scales this by the building's health.
                rows.Add(new InfoRow("Мощность", Num(InfraRules.PlantMegawatts) + " МВт"));
                break;
            case BuildingType.OilWell:
                // An oil well has no fixed rate. Its output depends on the field it sits on, which
                // only Describe can look up.
                rows.Add(new InfoRow("Добыча нефти", "по мощности месторождения"));
                break;
            case BuildingType.Refinery:
                // The cap and the yield multiplier are shown separately. Describe multiplies the
                // cap by health and power ratio.
                rows.Add(new InfoRow("Переработка",
                    "до " + Num(InfraRules.RefineryTonsPerDay) + " т/день"));
                rows.Add(new InfoRow("Выход топлива", "×" + Dec(InfraRules.RefineryYield)));
                break;
            case BuildingType.SamShort:
                // Range in whole kilometres, launch rate with up to two decimals.
                rows.Add(new InfoRow("Дальность", Num(AirRules.ShortRadiusKm) + " км"));
                rows.Add(new InfoRow("Пусков в час",
                    Dec(AirRules.ShortShotsPerHour)));
                break;
            case BuildingType.SamLong:
                // Shows both the full radius and the shorter radius without radar coverage, for
                // example "N км (M без РЛС)".
                rows.Add(new InfoRow("Дальность",
                    Num(AirRules.LongRadiusKm) + " км (" +
                    Num(AirRules.LongBlindRadiusKm) + " без РЛС)"));
                rows.Add(new InfoRow("Пусков в час",
                    Dec(AirRules.LongShotsPerHour)));
                break;
            case BuildingType.Airfield:
                // The capacity is concatenated as is, without Num formatting.
                rows.Add(new InfoRow("Авиаполков", "до " +
                    AviationRules.AirfieldCapacity));
                break;
        }
    }

    /// <summary>Тексты условий постройки.</summary>
    public static void Requirements(BuildingType t, System.Collections.Generic.List<string> lines)
    {
        // Three lines apply to every type: own territory, not encircled, and minimum spacing. The
        // demilitarised-zone line goes between them only for military and air-defence types.
        lines.Clear();
        lines.Add("Только на своей территории");
        lines.Add("Не в окружении");
        // Factory, PowerPlant, OilWell and Refinery are left out of this check, so they get no DMZ
        // line.
        if (t is BuildingType.Base or BuildingType.Checkpoint or BuildingType.Radar
            or BuildingType.SamShort or BuildingType.SamLong or BuildingType.Airfield)
            lines.Add("Вне демилитаризованной зоны");
        // The spacing rule applies to every type and stays in this order so the common lines come
        // before the type-specific ones.
        lines.Add("Не ближе " + Num(EconomyRules.MinBuildingSpacingKm) + " км к другим зданиям");

        // Only the types that have an extra placement condition get a case. Base, Radar, SAMs and
        // Airfield end with the spacing line.
        switch (t)
        {
            case BuildingType.Factory:
                lines.Add("Свой город в " + Num(EconomyRules.FactoryCityRadiusKm) +
                          " км со свободным слотом");
                break;
            case BuildingType.Checkpoint:
                lines.Add("Не далее " + Num(EconomyRules.CheckpointBorderKm) + " км от границы");
                break;
            case BuildingType.OilWell:
                lines.Add("На свободном месторождении (до " +
                          Num(InfraRules.WellFieldKm) + " км)");
                break;
            case BuildingType.Refinery:
                lines.Add("Свой город в " + Num(InfraRules.RefineryCityRadiusKm) + " км");
                break;
            case BuildingType.PowerPlant:
                // A single line carries both the reach and the cost per km of the line, with the
                // cost formatted to two decimals.
                lines.Add("Свой город для линии в " +
                          Num(InfraRules.LineReachKm) + " км; линия " +
                          Dec(InfraRules.LineCostPerKm) + " млн за км");
                break;
        }
    }

    /// <summary>Имя вида города — по-русски.</summary>
    public static string CityKindName(CityKind kind) => kind switch
    {
        CityKind.Port => "порт",
        CityKind.Industrial => "промышленный",
        CityKind.Agrarian => "аграрный",
        CityKind.Mining => "горнодобывающий",
        CityKind.Fortress => "крепость",
        _ => "город",
    };

    /// <summary>Что именно даёт вид города — строчкой для подсказки/обзора.</summary>
    public static string CityKindEffect(CityKind kind) => kind switch
    {
        CityKind.Port => "порт: доход +" +
                         Math.Round(0.3 * 100) + " %",
        CityKind.Industrial => "промышленный: +" + EconomyRules.IndustrialExtraSlots +
                               " место под завод",
        CityKind.Agrarian => "аграрный: резервы +" +
                             Math.Round(0.5 * 100) + " %",
        CityKind.Mining => "добыча: производство +" +
                           EconomyRules.MiningProductionPerDay + "/день",
        CityKind.Fortress => "крепость: оборона ×" + EconomyRules.FortressDefenseFactor,
        _ => "",
    };

    /// <summary>
    /// An id outside the country list, such as a negative one, shows an em dash instead of
    /// throwing.
    /// </summary>
    private static string CountryName(Simulation sim, CountryId id) =>
        id.Value >= 0 && id.Value < sim.World.Countries.Count
            ? sim.World.Countries[id.Value].Name : "—";

    /// <summary>Полный сводный блок здания: название, владелец, состояние, числа «что даёт»,
    /// прочность и обеспеченность сетью. Одни и те же строки — в подсказке и в обзоре.</summary>
    public static InfoModel Describe(Simulation sim, Building b, InfoModel m = null)
    {
        // A passed-in model is reused and cleared, so a caller can keep one instance per panel and
        // avoid an allocation each frame.
        m ??= new InfoModel();
        m.Clear();
        m.Title = Name(b.Type);
        m.Subtitle = CountryName(sim, b.Owner);
        m.Category = UiTheme.CategoryOf(b.Type);
        m.Icon = IconOf(b.Type);

        // Destroyed is checked before Completed, so a building destroyed while under construction
        // reads "Разрушен" and not build progress.
        if (b.Destroyed)
        {
            m.StatusText = "Разрушен";
            m.StatusColor = UiTheme.Danger;
        }
        else if (!b.Completed)
        {
            // Progress is a fraction: 0.426 shows as "Строится 43 %".
            m.StatusText = "Строится " + Math.Round(b.Progress * 100) + " %";
            m.StatusColor = UiTheme.Warn;
        }
        else if (sim.IsActive(b))
        {
            // Any completed, intact building for which sim.IsActive returns false falls to the
            // last branch.
            m.StatusText = "Работает";
            m.StatusColor = UiTheme.Good;
        }
        else
        {
            m.StatusText = "Не работает — в окружении";
            m.StatusColor = UiTheme.Danger;
        }

        // Nothing is added to rows before this switch in this method. The live cases replace the
        // static Effects figures with values scaled by health, power or the map.
        var rows = m.Rows;
        switch (b.Type)
        {
            case BuildingType.PowerPlant:
                // Output scales linearly with health, so at 0.5 health the row shows half of
                // PlantMegawatts.
                rows.Add(new InfoRow("Мощность", Num(InfraRules.PlantMegawatts * b.Health) + " МВт"));
                PowerComponentInfo comp = null;
                // The component is picked by owner and generation alone: among the owner's
                // components with at least one plant, the one with the highest generation wins,
                // and the first one kept on ties.
                foreach (var c in sim.PowerComponents(b.Owner))
                    if (c.Plants > 0 && (comp == null || c.Generation > comp.Generation))
                        comp = c;
                if (comp != null)
                {
                    rows.Add(new InfoRow("Сеть",
                        Num(comp.Generation) + " / " + Num(comp.Demand) + " МВт"));
                    // The threshold just below 1 keeps a fully supplied grid green even when
                    // floating error leaves the ratio a hair under 1. A ratio of 0.98 shows "98 %"
                    // in red.
                    rows.Add(new InfoRow("Обеспеченность", Math.Round(comp.Ratio * 100) + " %",
                        comp.Ratio < 0.999999999 ? UiTheme.Danger : UiTheme.Good));
                }
                break;
            case BuildingType.OilWell:
            {
                // A negative field id yields zero tons and never indexes the field array.
                double tons = b.OilFieldId >= 0
                    ? sim.World.Map.OilFields[b.OilFieldId].CapacityTonsPerDay * b.Health
                    : 0;
                rows.Add(new InfoRow("Добыча нефти", Num(tons) + " т/день"));
                // The field index is shown one-based.
                rows.Add(new InfoRow("Месторождение", "№" + (b.OilFieldId + 1)));
                break;
            }
            case BuildingType.Refinery:
            {
                // Throughput scales by both health and grid supply: 0.8 health and a 0.5 ratio
                // give 40 % of RefineryTonsPerDay.
                double ratio = sim.PowerRatioOf(b);
                rows.Add(new InfoRow("Переработка",
                    "до " + Num(InfraRules.RefineryTonsPerDay * b.Health * ratio) + " т/день"));
                rows.Add(new InfoRow("Выход топлива", "×" + Dec(InfraRules.RefineryYield)));
                break;
            }
            case BuildingType.SamShort:
            case BuildingType.SamLong:
            {
                double range = sim.SamRadiusKm(b);
                rows.Add(new InfoRow("Радиус", Num(range) + " км"));
                // The rate is rounded to one decimal before Dec, so 3.456 shows "3,5".
                rows.Add(new InfoRow("Пусков в час", Dec(Math.Round(sim.SamShotsPerHour(b), 1))));
                if (b.Type == BuildingType.SamLong)
                {
                    // Radar cover is inferred from the live radius. Only a radius reaching the
                    // full LongRadiusKm counts as covered.
                    bool hasRadar = range >= AirRules.LongRadiusKm;
                    rows.Add(new InfoRow("Прикрытие РЛС", hasRadar ? "есть" : "нет",
                        hasRadar ? UiTheme.Good : UiTheme.Warn));
                }
                break;
            }
            case BuildingType.Airfield:
                // The live wing count sits beside the static capacity, for example "2 из 4".
                rows.Add(new InfoRow("Авиаполки", sim.WingsAt(b.Id.Value) +
                    " из " + AviationRules.AirfieldCapacity));
                rows.Add(new InfoRow("Потребление", Num(InfraRules.AirfieldMegawatts) + " МВт"));
                break;
            default:
                // Factory, Base, Checkpoint and Radar have no live-dependent figures, so they show
                // the static rule rows.
                Effects(b.Type, rows);
                break;
        }

        // Прочность — у здания всегда; сеть — если она считается в этой партии.
        m.HasHealth = true;
        m.Health = (float)b.Health;
        // Without infrastructure the power bar is hidden and its value pinned to 1, so code
        // reading Power sees no shortage.
        m.HasPower = sim.InfrastructureEnabled;
        m.Power = m.HasPower ? (float)sim.PowerRatioOf(b) : 1;
        return m;
    }

    /// <summary>Сводный блок города: кому принадлежит, население и его динамика, доход,
    /// резервы, заводы, прогресс улучшения.</summary>
    public static InfoModel Describe(Simulation sim, City city, CountryId player,
        InfoModel m = null)
    {
        m ??= new InfoModel();
        m.Clear();
        // The title uses the controller, not the founder. The founder gets its own row below.
        CountryId owner = sim.ControllerOf(city);
        bool occupied = sim.IsOccupied(city);
        m.Title = city.Name;
        m.Subtitle = CountryName(sim, owner) + (occupied ? " (оккупирован)" : "");
        m.Category = UiTheme.Category.Economy;
        m.Icon = IconAtlas.Icon.City;
        m.StatusText = "Уровень " + city.Level +
                       (city.Kind == CityKind.Town ? "" : " · " + CityKindName(city.Kind));
        m.StatusColor = occupied ? UiTheme.Warn : UiTheme.Accent;

        // pop is the share of population left. For example, a loss of 0.2 gives 0.8, which scales
        // both income and reserves.
        double pop = 1.0 - city.PopulationLoss;
        bool good = !occupied;
        // Level × per-level money × occupation factor × population share × port factor. A level-3
        // non-port city with full population gets 3 × CityMoneyPerLevelPerDay.
        double income = city.Level * EconomyRules.CityMoneyPerLevelPerDay * (good ? 1 : EconomyRules.OccupiedCityMoneyFactor) * pop *
                        (city.Kind == CityKind.Port ? EconomyRules.PortTaxFactor : 1);
        // An occupied city contributes no reserves at all, so its row reads zero.
        double reserve = good
            ? city.Level * EconomyRules.CityManpowerPerLevelPerDay * pop *
              (city.Kind == CityKind.Agrarian ? EconomyRules.AgrarianManpowerFactor : 1)
            : 0;

        if (city.Kind != CityKind.Town)
            m.Rows.Add(new InfoRow("Особенность", CityKindEffect(city.Kind), UiTheme.Accent));
        m.Rows.Add(new InfoRow("Основатель", CountryName(sim, city.Founder)));
        int trend = sim.PopulationTrend(city);
        // The population is shown in thousands: 125 400 shows "125 тыс.". A loss of half a percent
        // or less hides the percentage.
        string popText = Num(Simulation.PopulationOf(city) / 1000.0) + " тыс." +
                         (city.PopulationLoss > 0.005
                             ? " (" + Math.Round(pop * 100) + " %)"
                             : "") +
                         (trend < 0 ? " · уходит" : trend > 0 ? " · возвращается" : "");
        // The row is coloured only when something is changing: red while people leave, amber for a
        // visible loss or a return.
        if (city.PopulationLoss > 0.005 || trend != 0)
            m.Rows.Add(new InfoRow("Население", popText,
                trend < 0 ? UiTheme.Danger : UiTheme.Warn));
        else
            m.Rows.Add(new InfoRow("Население", popText));
        m.Rows.Add(new InfoRow("Доход", Num(income) + " млн/день"));
        m.Rows.Add(new InfoRow("Резервы", Num(reserve) + " чел./день"));
        // Used slots over the city's total, which can include the industrial bonus slot.
        m.Rows.Add(new InfoRow("Заводы",
            sim.UsedFactorySlots(city.Id) + " / " + EconomyRules.FactorySlots(city)));
        if (sim.InfrastructureEnabled)
            m.Rows.Add(new InfoRow("Потребление", Num(city.Level *
                InfraRules.CityMegawattsPerLevel) + " МВт"));

        // Улучшение — только своему городу.
        if (owner == player)
        {
            var up = sim.UpgradeOf(city.Id);
            if (up != null)
            {
                m.Rows.Add(new InfoRow("Улучшение до ур. " + up.TargetLevel,
                    Math.Round(up.Progress * 100) + " %", UiTheme.Warn));
            }
            else
            {
                sim.CanUpgradeCity(player, city.Id, out string reason);
                if (reason == "NotEnoughMoney")
                    m.Notes.Add("Недостаточно денег");
                else if (reason == "MaxLevel")
                    m.Notes.Add("Максимальный уровень");
                else if (reason == "Occupied")
                    m.Notes.Add("Город оккупирован — улучшение недоступно");
            }
        }

        return m;
    }

    /// <summary>Сводный блок моста: целый, в ремонте или разрушен, владелец и тип.</summary>
    public static InfoModel Describe(Simulation sim, Bridge bridge, InfoModel m = null)
    {
        m ??= new InfoModel();
        m.Clear();
        // Both queries are read up front. Intact takes priority, then an active repair, then
        // destroyed.
        bool intact = sim.BridgeIntact(bridge.Id);
        BridgeRepair repair = sim.RepairOf(bridge.Id);
        m.Title = "Мост";
        // The owner is whoever controls the territory at the bridge position.
        m.Subtitle = CountryName(sim, sim.World.Control.OwnerAt(bridge.Position));
        m.Category = UiTheme.Category.Military;
        m.Icon = IconAtlas.Icon.Bridge;
        if (intact)
        {
            m.StatusText = "Цел";
            m.StatusColor = UiTheme.Good;
        }
        else if (repair != null)
        {
            // Repair progress is a fraction: 0.5 shows "Ремонт 50 %".
            m.StatusText = "Ремонт " + Math.Round(repair.Progress * 100) + " %";
            m.StatusColor = UiTheme.Warn;
        }
        else
        {
            m.StatusText = "Разрушен";
            m.StatusColor = UiTheme.Danger;
        }

        // Any kind other than Rail is labelled as a road bridge.
        m.Rows.Add(new InfoRow("Тип",
            bridge.Kind == BridgeKind.Rail ? "Железнодорожный" : "Автомобильный"));
        return m;
    }
}

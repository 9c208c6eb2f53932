/*
 * Sets trade constants: lot size, base price per lot, the lowest relation allowed, seller reserves
 * and the money a buyer must keep. CanTrade and TradeAvailable use the same values as literals or
 * through these methods.
 */
namespace Frontline.Core.Sim {
    public static class TradeRules {
        public const double LotTons = 1000d;
        public const double CrudePricePerLot = 0.5;
        public const double FuelPricePerLot = 1d;
        public const double MinRelation = -25d;
        public const double SellerCrudeReserve = 2000d;
        public const double SellerFuelReserve = 10000d;
        public const double BuyerMoneyReserve = 50d;
        public static double BasePrice(TradeGood g) {
            // Every good other than Crude is priced as fuel.
            return (g != TradeGood.Crude) ? FuelPricePerLot : CrudePricePerLot;
        }
        public static double Reserve(TradeGood g) {
            // Every good other than Crude uses the fuel reserve.
            return (g != TradeGood.Crude) ? SellerFuelReserve : SellerCrudeReserve;
        }
    }
}

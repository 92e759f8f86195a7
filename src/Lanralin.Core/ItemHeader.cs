/*
 * Defines the header and footer rows of an item listing, list wrappers, and trade snapshot records
 * with their copy and conversion methods. Headers and footers can be built from an encoded string,
 * whose fields fill them only if it fits a pattern, or from an explicit caption, symbol and level.
 * TradeInfo holds one trade snapshot. TradeInfoEx adds bid and ask prices and can be reduced back
 * to a plain TradeInfo. The trade list types clone or convert element by element and keep the
 * order of the elements.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Lanralin.Core {
    public class ItemHeader : Item {
        /// <summary>
        /// The whole string always goes to the base constructor. The fields below are set only when
        /// the string fits the pattern. Otherwise Level stays 1, Collapsed stays false and Caption
        /// stays null.
        /// </summary>
        public ItemHeader(string s) : base(s) {
            // The pattern wants a run of digits, then '-' or '+', then text without carets
            // enclosed in carets. For example, "2+^ABC^Title" fits and "2^ABC^Title" does not.
            if (s == (rx)@"^(\d+)([-+])\^([^\^]+)\^") {
                var symbol = rx.D3;
                var level = rx.D1;
                var status = rx.D2;
                var caption = rx.Post;

                FullSymbol = symbol;
                // The pattern puts no limit on the number of digits, so a digit run too large for
                // int makes int.Parse throw out of the constructor.
                Level = int.Parse(level);
                // Any status other than "+" leaves the header expanded.
                Collapsed = status == "+";
                Caption = caption;
            }
        }

        /// <summary>
        /// The symbol goes to the base constructor, and FullSymbol is not assigned here. Collapsed
        /// stays false.
        /// </summary>
        public ItemHeader(string caption, string symbol, int level = 1)
            : base(symbol) {
            Level = level;
            Caption = caption;
        }

        public bool Collapsed;
        public string Caption;
        /// <summary>
        /// This default of 1 is what remains when the string constructor's pattern does not match.
        /// </summary>
        public int Level = 1;
    }

    public class ItemFooter : Item {
        /// <summary>
        /// Works the same way as the header constructor, but without the collapse sign, and
        /// unmatched strings leave Level at 1.
        /// </summary>
        public ItemFooter(string s) : base(s) {
            // The pattern is digits followed by caret-enclosed text, as in "1^ABC^End".
            if (s == (rx)@"^(\d+)\^([^\^]+)\^") {
                var symbol = rx.D2;
                var level = rx.D1;
                var caption = rx.Post;

                FullSymbol = symbol;
                Level = int.Parse(level);
                Caption = caption;
            }
        }

        public ItemFooter(string caption, string symbol, int level = 1)
            : base(symbol) {
            Level = level;
            Caption = caption;
        }

        public string Caption;
        public int Level = 1;
    }

    [CollectionDataContract(Namespace = "")]
    public class FieldInfoList : List<FieldInfo>, ICloneable {
        /// <summary>
        /// Builds a new list from each element's own Clone result, cast with 'as', so a clone that
        /// is not a FieldInfo is added as null.
        /// </summary>
        public object Clone() {
            var ret = new FieldInfoList();
            foreach (var fi in this) {
                ret.Add(fi.Clone() as FieldInfo);
            }
            return ret;
        }
    }

    public class ItemInfoList : List<ItemInfo> {
        public ItemInfoList() {
        }

        /// <summary>
        /// Copies the element references into a new list. The ItemInfo objects themselves are
        /// shared with the source.
        /// </summary>
        public ItemInfoList(IEnumerable<ItemInfo> collection) : base(collection) {
        }
    }

    [DataContract(Namespace = "")]
    public class TradeInfo : ICloneable {

        public TradeInfo() {
        }

        /// <summary>
        /// Volume and ExVolume start equal to the average volumes, and both totals start at zero.
        /// Callers needing other totals set them afterwards.
        /// </summary>
        public TradeInfo(ItemInfo item, DateTime tradeTime, double rate, double tradeAvgVolume, double tradeAvgExVolume,
                         double rateChange, double prevRateChange, int trades, bool jumbo, TradeStage tradeStage) {
            Item = item;
            Time = tradeTime;
            Rate = rate;
            AvgVolume = tradeAvgVolume;
            AvgExVolume = tradeAvgExVolume;
            Volume = tradeAvgVolume;
            ExVolume = tradeAvgExVolume;
            RateChange = rateChange;
            PrevRateChange = prevRateChange;
            Trades = trades;
            Jumbo = jumbo;
            TradeStage = tradeStage;
            TotalVolume = 0;
            TotalExVolume = 0;
        }

        /// <summary>
        /// Runs the main constructor first, then replaces the average-based Volume and ExVolume
        /// with the values passed in.
        /// </summary>
        public TradeInfo(ItemInfo item, DateTime tradeTime, double rate, double tradeAvgVolume, double tradeAvgExVolume,
                         double rateChange, double prevRateChange, int trades, bool jumbo, TradeStage tradeStage, double tradeTVolume, double tradeTExvolume)
            : this(item, tradeTime, rate, tradeAvgVolume, tradeAvgExVolume, rateChange, prevRateChange, trades, jumbo, tradeStage) {
                Volume = tradeTVolume;
                ExVolume = tradeTExvolume;
        }

        [DataMember]
        public DateTime Time { get; set; }

        [DataMember]
        public ItemInfo Item { get; set; }

        [DataMember]
        public double Rate { get; set; }

        [DataMember]
        public double AvgVolume { get; set; }

        [DataMember]
        public double Volume { get; set; }

        [DataMember]
        public double ExVolume { get; set; }

        [DataMember]
        public double AvgExVolume { get; set; }

        [DataMember]
        public double TotalVolume { get; set; }

        [DataMember]
        public double TotalExVolume { get; set; }

        [DataMember]
        public double RateChange { get; set; }

        [DataMember]
        public double PrevRateChange { get; set; }

        [DataMember]
        public int Trades { get; set; }

        [DataMember]
        public bool Jumbo { get; set; }

        [DataMember]
        public TradeStage TradeStage { get; set; }

        /// <summary>
        /// Checks this record's own stage through the overload below.
        /// </summary>
        public bool IsRealTrade() {
            return IsRealTrade(TradeStage);
        }

        public bool IsRealTrade(TradeStage stage) {
            // Only the BASE, THEORETIC and VOLCLOSE stages count as not real. Every other stage
            // value returns true.
            return stage != TradeStage.BASE && stage != TradeStage.THEORETIC && stage != TradeStage.VOLCLOSE;
        }

        /// <summary>
        /// The interface call forwards to the typed Clone, so ICloneable callers get a TradeInfo.
        /// </summary>
        object ICloneable.Clone() {
            return Clone();
        }

        /// <summary>
        /// Uses the twelve-argument constructor so that the current Volume and ExVolume carry over
        /// instead of being reset to the averages. The totals have no constructor parameter and are
        /// copied in the initializer. Item is passed by reference, not duplicated.
        /// </summary>
        public TradeInfo Clone() {
            return new TradeInfo(Item, Time, Rate, AvgVolume, AvgExVolume, RateChange, PrevRateChange, Trades, Jumbo, TradeStage, Volume, ExVolume)
                       { TotalVolume = TotalVolume, TotalExVolume = TotalExVolume };
        }
    }

    [CollectionDataContract(Namespace = "")]
    public class TradeInfoList : List<TradeInfo>, ICloneable {

        object ICloneable.Clone() {
            return Clone();
        }

        /// <summary>
        /// Clones each element in index order, so the copy has the same order and count.
        /// </summary>
        public TradeInfoList Clone() {
            var clone = new TradeInfoList();
            for (var i = 0; i < Count; i++) {
                clone.Add(this[i].Clone());
            }
            return clone;
        }
    }

    [DataContract(Namespace = "")]
    public class TradeInfoEx : TradeInfo, ICloneable {

        public TradeInfoEx() {
        }

        [DataMember]
        public double Bid { get; set; }

        [DataMember]
        public double Ask { get; set; }

        /// <summary>
        /// Like the base ten-argument form, this sets Volume and ExVolume equal to the averages.
        /// </summary>
        public TradeInfoEx(ItemInfo item, DateTime tradeTime, double rate, double tradeAvgVolume, double tradeAvgExVolume,
                         double rateChange, double prevRateChange, int trades, bool jumbo, TradeStage tradeStage, double bid, double ask)
                         : base(item, tradeTime, rate, tradeAvgVolume, tradeAvgExVolume, rateChange, prevRateChange, trades, jumbo, tradeStage) {
            Bid = bid;
            Ask = ask;
        }

        public TradeInfoEx(ItemInfo item, DateTime tradeTime, double rate, double tradeAvgVolume, double tradeAvgExVolume,
                         double rateChange, double prevRateChange, int trades, bool jumbo, TradeStage tradeStage, double tradeTVolume, double tradeTExvolume, double bid, double ask)
            : base(item, tradeTime, rate, tradeAvgVolume, tradeAvgExVolume, rateChange, prevRateChange, trades, jumbo, tradeStage, tradeTVolume, tradeTExvolume) {
            Bid = bid;
            Ask = ask;
        }

        object ICloneable.Clone() {
            return Clone();
        }

        /// <summary>
        /// 'new' hides the base Clone rather than overriding it. A TradeInfoEx held in a TradeInfo
        /// variable therefore clones as a plain TradeInfo and loses Bid and Ask. The re-declared
        /// ICloneable.Clone above returns this typed copy.
        /// </summary>
        public new TradeInfoEx Clone() {
            return new TradeInfoEx(Item, Time, Rate, AvgVolume, AvgExVolume, RateChange, PrevRateChange, Trades, Jumbo, TradeStage, Volume, ExVolume, Bid, Ask)
                       { TotalVolume = TotalVolume, TotalExVolume = TotalExVolume };
        }

        /// <summary>
        /// base.Clone builds a plain TradeInfo with every base field and the totals, and drops Bid
        /// and Ask.
        /// </summary>
        public TradeInfo ToTradeInfo() {
            return base.Clone();
        }
    }

    [CollectionDataContract(Namespace = "")]
    public class TradeInfoExList : List<TradeInfoEx>, ICloneable {

        object ICloneable.Clone() {
            return Clone();
        }

        public TradeInfoExList Clone() {
            var clone = new TradeInfoExList();
            for (var i = 0; i < Count; i++) {
                clone.Add(this[i].Clone());
            }
            return clone;
        }

        /// <summary>
        /// Converts each element with ToTradeInfo in order, producing a list without bid and ask.
        /// </summary>
        public TradeInfoList ToTradeInfoList() {
            var ret = new TradeInfoList();
            for (var i = 0; i < Count; i++) {
                ret.Add(this[i].ToTradeInfo());
            }
            return ret;
        }
    }
}

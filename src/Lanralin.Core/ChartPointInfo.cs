/*
 * Holds one time-stamped price bar (close, open, high, low, volume) with value equality over all
 * six fields, in which two NaN values count as equal; Clone returns a new instance with the same
 * values.
 */
using System;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public class ChartPointInfo : ICloneable
    {
        [DataMember]
        public DateTime Time;
        [DataMember]
        public double Close;
        [DataMember]
        public double Open;
        [DataMember]
        public double High;
        [DataMember]
        public double Low;
        [DataMember]
        public double Volume;

        /// <summary>
        /// Note the argument order: close comes before open.
        /// </summary>
        public ChartPointInfo(DateTime time, double close, double open , double high, double low, double vol)
        {
            Time = time;
            Close = close;
            Open = open;
            High = high;
            Low = low;
            Volume = vol;
        }

        public override bool Equals(object obj)
        {
            if (obj is ChartPointInfo)
            {
                ChartPointInfo info = obj as ChartPointInfo;
                if (info == null)
                    return false;

                return ((Time == info.Time) && (DoubleEqual(Close, info.Close))
                            && (DoubleEqual(Open, info.Open))
                            && (DoubleEqual(High, info.High))
                            && (DoubleEqual(Low, info.Low))
                            && (DoubleEqual(Volume, info.Volume)));
            }
            // For any argument that is not a ChartPointInfo this is object.Equals, i.e. reference
            // equality.
            return base.Equals(obj);
        }

        /// <summary>
        /// Unlike ==, treats two NaNs as equal, so bars with missing (NaN) values can still match;
        /// NaN against a number stays unequal.
        /// </summary>
        private static bool DoubleEqual(double d1, double d2)
        {
            if (double.IsNaN(d1) && double.IsNaN(d2))
            {
                return true;
            }
            return (d1 == d2);
        }

        /// <summary>
        /// XOR of the field hashes; bars that are equal with the same non-NaN values get the same
        /// hash.
        /// </summary>
        public override int GetHashCode()
        {
            return (Time.GetHashCode() ^ Close.GetHashCode() ^ Open.GetHashCode() ^ High.GetHashCode() ^ Low.GetHashCode()
                ^ Volume.GetHashCode());
        }

        public object Clone()
        {
            return new ChartPointInfo(Time, Close, Open, High, Low, Volume);
        }
    }  
}

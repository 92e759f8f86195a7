/*
 * Holds one row of coupon, redemption and receipt figures and converts it to and from a
 * tab-separated text line. FromString needs the first 17 fields in a fixed order and reads up to
 * five optional extra fields. ToString writes either the 17-field layout or the 22-field layout
 * with those extras appended, so lines in either layout can be read back. Numbers are parsed and
 * formatted in the current culture.
 */
using System;
using System.Text.RegularExpressions;

namespace Lanralin.Core
{
    public class BondIntegrateFlowRec
    {
        // WARNING- m_OldFieldsCount Должен оставаться равным старому числу полей!
        // новые будут восприниматься как опциональные
        static int m_OldFieldsCount = 17;

        public BondIntegrateFlowRec()
        {
        }

        public int RowNumber { get; set; }
        public DateTime CouponDate { get; set; }
        public double Redemption { get; set; }
        public double Coupon { get; set; }
        public double TaxedCoupon { get; set; }
        public double CorrectedCoupon { get; set; }
        public double Receipt { get; set; }
        public double NominalReceipt { get; set; }
        public double CouponNominalReceipt { get; set; }
        public double RedemptionNominalReceipt { get; set; }
        public double RealReceipt { get; set; }
        public double RedemptionNet { get; set; }
        public double CouponNet { get; set; }
        public double TaxedCouponNet { get; set; }
        public double CorrectedCouponNet { get; set; }
        public double ReceiptNet { get; set; }
        public double NominalReceiptNet { get; set; }
        public double CouponNominalReceiptNet { get; set; }
        public double RedemptionNominalReceiptNet { get; set; }
        public double RealReceiptNet { get; set; }
        public double InflationFactor { get; set; }
        public DateTime CouponXDate { get; set; }

        /// <summary>
        /// Returns false for null or empty input, fewer than 17 fields, or any field that fails to
        /// parse. Properties are assigned as each field passes, so a false result can leave earlier
        /// properties already overwritten.
        /// </summary>
        public bool FromString(string s)
        {
            if (String.IsNullOrEmpty(s))
                return false;

            // Splits on every tab: consecutive tabs give empty fields, which fail to parse, and a
            // trailing tab adds an empty final field that counts toward the length checks.
            string[] sa = Regex.Split(s, @"\t");

            // A line of 16 fields is rejected before any property changes.
            if (sa.Length < m_OldFieldsCount)
                return false;

            {
                int row;
                if (!int.TryParse(sa[0], out row))
                    return false;
                RowNumber = row;
            }

            DateTime dt;
            if (!DateTimeParser.TryParseExact(sa[1], out dt))
                return false;
            CouponDate = dt;

            double d;
            if (!double.TryParse(sa[2], out d))
                return false;
            Redemption = d;
            if (!double.TryParse(sa[3], out d))
                return false;
            Coupon = d;
            if (!double.TryParse(sa[4], out d))
                return false;
            TaxedCoupon = d;
            if (!double.TryParse(sa[5], out d))
                return false;
            CorrectedCoupon = d;

            if (!double.TryParse(sa[6], out d))
                return false;
            Receipt = d;
            if (!double.TryParse(sa[7], out d))
                return false;
            NominalReceipt = d;
            // Field 8 is RealReceipt, not the next declared property; column order follows the
            // line layout, which InternalToString writes in the same order.
            if (!double.TryParse(sa[8], out d))
                return false;
            RealReceipt = d;

            if (!double.TryParse(sa[9], out d))
                return false;
            RedemptionNet = d;
            if (!double.TryParse(sa[10], out d))
                return false;
            CouponNet = d;
            if (!double.TryParse(sa[11], out d))
                return false;
            TaxedCouponNet = d;
            if (!double.TryParse(sa[12], out d))
                return false;
            CorrectedCouponNet = d;

            if (!double.TryParse(sa[13], out d))
                return false;
            ReceiptNet = d;
            if (!double.TryParse(sa[14], out d))
                return false;
            NominalReceiptNet = d;

            if (!double.TryParse(sa[15], out d))
                return false;
            RealReceiptNet = d;

            if (!double.TryParse(sa[16], out d))
                return false;
            InflationFactor = d;

            // optional fields
            if (sa.Length > m_OldFieldsCount)
            {
                DateTime dt2;
                if (!DateTimeParser.TryParseExact(sa[17], out dt2))
                    return false;
                CouponXDate = dt2;
            }
            if (sa.Length > 18)
            {
                if (!double.TryParse(sa[18], out d))
                    return false;
                CouponNominalReceipt = d;
            }
            if (sa.Length > 19)
            {
                if (!double.TryParse(sa[19], out d))
                    return false;
                RedemptionNominalReceipt = d;
            }
            if (sa.Length > 20)
            {
                if (!double.TryParse(sa[20], out d))
                    return false;
                CouponNominalReceiptNet = d;
            }
            if (sa.Length > 21)
            {
                if (!double.TryParse(sa[21], out d))
                    return false;
                RedemptionNominalReceiptNet = d;
            }
                        
            return true;
        }

        /// <summary>
        /// Writes the 17 mandatory fields in FromString's order, with dates as dd-MM-yy HH:mm:ss
        /// and doubles in the current culture's default format. With oldvers false, five more
        /// fields are appended, giving 22 fields separated by 21 tabs.
        /// </summary>
        string InternalToString(bool oldvers = false)
        {
            string s = string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}\t{10}\t{11}\t{12}\t{13}\t{14}\t{15}\t{16}",
                this.RowNumber,
                CouponDate.ToString("dd-MM-yy HH:mm:ss"),
                Redemption,
                Coupon,
                TaxedCoupon,
                CorrectedCoupon,
                Receipt,
                NominalReceipt,
                RealReceipt,
                RedemptionNet,
                CouponNet,
                TaxedCouponNet,
                CorrectedCouponNet,
                ReceiptNet,
                NominalReceiptNet,
                RealReceiptNet,
                InflationFactor);
            if (!oldvers)
            {
                s = string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}"
                                , s, CouponXDate.ToString("dd-MM-yy HH:mm:ss"), CouponNominalReceipt,
                                RedemptionNominalReceipt, CouponNominalReceiptNet, RedemptionNominalReceiptNet);
            }
            return s;
        }

        /// <summary>
        /// Defaults to the 22-field layout.
        /// </summary>
        public override string ToString()
        {
            return InternalToString();
        }

        /// <summary>
        /// Passing true yields the 17-field layout, which FromString reads without touching the
        /// optional properties.
        /// </summary>
        public string ToString(bool oldver)
        {
            return InternalToString(oldver);
        }
    }
}

/*
 * Represents a byte count together with a readable text, in binary units where K is 1024 bytes and
 * each higher suffix multiplies by 1024. Parse turns plain integers or strings like 1.5k into a
 * count, Format renders a count with a T, G, M or K suffix, and the constructors store both forms
 * at creation. Implicit conversions and the operators build new instances, with a null operand
 * counted as zero in arithmetic and as the smallest value in comparisons.
 */
using System;
using System.Text.RegularExpressions;
using net.xBei.Helper;
namespace net.xBei.Models
{
    public class FileSize
    {
        /// <summary>
        /// Matches an integer or decimal number directly followed by one t, g, m or k in either
        /// case, with no space; group 1 is the number, group 3 the suffix.
        /// </summary>
        private static readonly Regex regex = new Regex(@"^(\d+(\.\d+){0,1})([tgmk])$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        public long Bytes { get; set; }

        /// <summary>
        /// Filled from Format only by the long and double constructors; setting Bytes later leaves
        /// it unchanged.
        /// </summary>
        public string? Friendly { get; set; }


        public FileSize()
        {
            this.Friendly = "0Byte";
        }
        public FileSize(long bytes)
        {
            this.Bytes = bytes;
            this.Friendly = this.ToString();
        }

        /// <summary>
        /// The cast truncates toward zero, so 1535.9 becomes 1535.
        /// </summary>
        public FileSize(double bytes) : this((long)bytes) { }
        public override string ToString()
        {
            return Format(this.Bytes);
        }
        /// <summary>
        /// Picks the largest unit the count reaches, divides by it and passes the quotient to
        /// NumericHelper.Round with 2; for 1572864 bytes the M branch yields the quotient 1.5 with
        /// suffix M. Values below the last threshold, negatives included, are printed as the bare
        /// number.
        /// </summary>
        public static string Format(long Bytes)
        {
            if (Bytes >= 1099511627776)
            {
                return $"{NumericHelper.Round((double)Bytes / 1099511627776, 2)}T";
            }
            else if (Bytes >= 1073741824)
            {
                return $"{NumericHelper.Round((double)Bytes / 1073741824, 2)}G";
            }
            else if (Bytes >= 1048576)
            {
                return $"{NumericHelper.Round((double)Bytes / 1048576, 2)}M";
            }
            else if (Bytes >= 102)
            {
                return $"{NumericHelper.Round((double)Bytes / 1024, 2)}K";
            }
            else
            {
                return $"{Bytes}";
            }
        }

        /// <summary>
        /// "512" takes the long path; otherwise the regex must match, so "1.5k" gives 1.5 * 1024 =
        /// 1536 bytes, while "10 MB" or an empty string throws.
        /// </summary>
        public static FileSize Parse(string value)
        {
            if (long.TryParse(value, out var longValue))
            {
                return new FileSize(longValue);
            }
            else
            {
                var m = regex.Match(value);
                if (!m.Success) throw new Exception(value + " 不可识别");
                switch (m.Groups[3].Value.ToUpper())
                {
                    case "T": return new FileSize(double.Parse(m.Groups[1].Value) * 1099511627776);
                    case "G": return new FileSize(double.Parse(m.Groups[1].Value) * 1073741824);
                    case "M": return new FileSize(double.Parse(m.Groups[1].Value) * 1048576);
                    case "K": return new FileSize(double.Parse(m.Groups[1].Value) * 1024);
                    default: return new FileSize(double.Parse(m.Groups[1].Value));
                }
            }
        }
        public static implicit operator FileSize(int d) => new FileSize(d);
        public static implicit operator FileSize(long d) => new FileSize(d);
        public static implicit operator FileSize(double d) => new FileSize(d);
        /// <summary>
        /// A single shared instance, also the result when both operands of + or - are null.
        /// </summary>
        public static readonly FileSize Zero = new FileSize(0);

        /// <summary>
        /// 减法
        /// </summary>
        /// <param name="d1"></param>
        /// <param name="d2"></param>
        /// <returns></returns>
        public static FileSize operator -(FileSize? d1, FileSize? d2)
        {
            // A null operand counts as zero bytes, so null minus a 300-byte size gives -300.
            if (d1 == null && d2 == null) return FileSize.Zero;
            if (d1 == null) return new FileSize(0 - d2!.Bytes);
            if (d2 == null) return new FileSize(d1.Bytes);
            return new FileSize(d1.Bytes - d2.Bytes);
        }
         
        /// <summary>
        /// 减法(减bytes数)
        /// </summary>
        /// <param name="d1"></param>
        /// <param name="d2"></param>
        /// <returns></returns>
        public static FileSize operator -(FileSize? d1, double d2)
        {
            // The sum is computed as a double and truncated by the double constructor, so 1000 -
            // 0.5 gives 999.
            if (d1 == null) return new FileSize(0 - d2);
            return new FileSize(d1.Bytes - d2);
        }

        /// <summary>
        /// 加法
        /// </summary>
        /// <param name="d1"></param>
        /// <param name="d2"></param>
        /// <returns></returns>
        public static FileSize operator +(FileSize? d1, FileSize? d2)
        {
            if (d1 == null && d2 == null) return FileSize.Zero;
            if (d1 == null) return new FileSize(d2!.Bytes);
            if (d2 == null) return new FileSize(d1.Bytes);
            return new FileSize(d1.Bytes + d2.Bytes);
        }
        /// <summary>
        /// 加法(加bytes数)
        /// </summary>
        /// <param name="d1"></param>
        /// <param name="d2"></param>
        /// <returns></returns>
        public static FileSize operator +(FileSize? d1, double d2)
        {
            if (d1 == null) return new FileSize(d2);
            return new FileSize(d1.Bytes + d2);
        }

        /// <summary>
        /// 判断大小
        /// </summary>
        /// <param name="d1"></param>
        /// <param name="d2"></param>
        /// <returns></returns>
        public static Boolean operator >(FileSize? d1, FileSize? d2)
        {
            // A null operand ranks below any non-null one, and two nulls are neither greater nor
            // less; the < operator mirrors this.
            if (d1 == null && d2 == null) return false;
            if (d1 == null) return false;
            if (d2 == null) return true;
            return d1.Bytes > d2.Bytes;
        }


        /// <summary>
        /// 判断大小
        /// </summary>
        /// <param name="d1"></param>
        /// <param name="d2"></param>
        /// <returns></returns>
        public static Boolean operator <(FileSize? d1, FileSize? d2)
        {
            if (d1 == null && d2 == null) return false;
            if (d1 == null) return true;
            if (d2 == null) return false;
            return d1.Bytes < d2.Bytes;
        }
    }

}

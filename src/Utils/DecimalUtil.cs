/*
 * Converts any object to a decimal, returning zero for null, DBNull, or text that decimal.TryParse
 * rejects under the current culture.
 */
using System;
namespace Garlavel.Utils
{
	public class DecimalUtil
	{
        public static decimal ToDecimal(object value)
        {
            decimal ret = new decimal(0);
            if (value != null)
            {
                if (value != DBNull.Value)
                {
                    decimal.TryParse(value.ToString(), out ret);
                }
            }
            return ret;
        }
	}
}

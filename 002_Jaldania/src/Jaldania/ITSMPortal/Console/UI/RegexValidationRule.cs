using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace Jaldania.ITSMPortal.Console.UI
{
public class RegexValidationRule : ValidationRule
    {
        ///<summary>
        ///If the input does not match the regex expression, return the supplied error message.
        ///</summary>
        public string Message { get; set; }

        ///<summary>
        /// The regex string to match against.
        /// </summary>
        public string RegexRule { get; set; }

        /// <summary>
        /// The pattern is compiled on every call. IsMatch finds a match anywhere unless RegexRule
        /// is anchored with ^ and $. A null value or RegexRule throws.
        /// </summary>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            Regex r = new Regex(RegexRule);

            if (r.IsMatch((string)value))
            {
                return ValidationResult.ValidResult;
            }
            else
            {
                return new ValidationResult(false, Message);
            }
        }
    }
}

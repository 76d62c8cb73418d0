/*
 * Extracts a converter name and a converter parameter from a binding string and keeps them
 * together with the property name. The constructor validates in three steps, and each failure
 * throws ArgumentException: the text must contain MultiValueIDataItemConverter, a
 * Converter={x:Static prefix:Name} part and a ConverterParameter part.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace obsaLin.ITSMPortal.Models.SDK
{
    public class MultiValueCustomColumnConfiguration : CustomColumnConfiguration
    {
        private string converterName;
        private string propertyToRetriev;
        private string propertyName;

        public string PropertyToRetrieve { get { return propertyToRetriev; } }

        public string ConverterName { get { return converterName; } }

        public string PropertyName { get { return propertyName; } }

        //Converter={x:Static conv:MultiValueIdConverter}
        private string Regex_WPFBinding_Converter = @"Converter={x:Static (?'converterNamesapce'\w+):(?'converter'[\w\.]+)}";
        //ConverterParameter=$Assigned User/Name$
        private string Regex_WPFBinding_ConverterParameters = @"ConverterParameter=(?'conveterParameter'[\$\/\w\.]+(?: +[\$\/\w\.]+)*)";


        public MultiValueCustomColumnConfiguration(string propertyName, string displayMemberBinding)
        {
            this.propertyName = propertyName;

            // This is an ordinal, case-sensitive substring test.
            if (!displayMemberBinding.Contains("MultiValueIDataItemConverter"))
            {
                throw new ArgumentException(
                    String.Format("displayMemberBinding must contains MultiValueIDataItemConverter, get: '{0}'", displayMemberBinding),
                    "displayMemberBinding"
                    );
            }

            Match match = Regex.Match(displayMemberBinding, Regex_WPFBinding_Converter);

            if (!match.Success)
            {
                throw new ArgumentException(
                    String.Format("Can't find Converter part in displayMemberBinding '{0}'", displayMemberBinding),
                    "displayMemberBinding"
                    );
            }

            // From "Converter={x:Static conv:Ns.Conv}" only the part after the prefix, "Ns.Conv",
            // is kept, and dots are allowed in it.
            this.converterName = match.Groups["converter"].Value;

            // For "ConverterParameter=$Assigned User/Name$" the pattern captures
            // "$Assigned User/Name$"; spaces inside the path are kept.
            match = Regex.Match(displayMemberBinding, Regex_WPFBinding_ConverterParameters);

            if (!match.Success)
            {
                throw new ArgumentException(
                    String.Format("Can't find ConverterParameter part in displayMemberBinding '{0}'", displayMemberBinding),
                    "displayMemberBinding"
                    );
            }

            // The capture ends at the first character that isn't a dollar sign, slash, word
            // character, dot or single run of spaces between parts. For "ConverterParameter=$A/B$,
            // Mode=OneWay" it stops at the comma and gives "$A/B$".
            this.propertyToRetriev = match.Groups["conveterParameter"].Value;
        }
    }
}

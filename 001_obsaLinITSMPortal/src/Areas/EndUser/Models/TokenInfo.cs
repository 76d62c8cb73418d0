/*
 * Parses the first <Token>…</Token> marker in a string into a token source guid and a token id.
 * TryParse returns true with a filled TokenInfo only when every step matches. On any mismatch it
 * returns false and sets the out value to null. Value is never set here.
 */
using System;
using System.Text.RegularExpressions;

namespace obsaLin.ITSMPortal.Areas.EndUser.Models
{
    public class TokenInfo
    {
        public string TokenId { get; set; }
        public Guid TokenSourceId { get; set; }
        public Object Value { get; set; }
        public string TokenElement { get; set; }
        internal static bool TryParse(string inputValue, out TokenInfo tokenInfo)
        {
            tokenInfo = new TokenInfo();
            // The lazy .+? stops at the first closing tag, and because . excludes newlines, a
            // marker that spans lines is not matched.
            MatchCollection tokenMatches = Regex.Matches(inputValue, @"\<Token\>(.+?)\<\/Token\>");
            if (tokenMatches != null && tokenMatches.Count > 0)
            {
                tokenInfo.TokenElement = tokenMatches[0].Value; //<Token>##TokenSourceId__70e9fd40-38b9-4368-851f-7b418d8a7c74##TokenId__Operator##</Token>
                // The text from the first ## to the last ## is taken; with the sample marker that is the whole
                // text between the outer hashes.
                MatchCollection attributeMatches = Regex.Matches(tokenMatches[0].Value, @"(##)(.+)(##)");
                if (attributeMatches != null && attributeMatches.Count > 0)
                {
                    // Splitting on '#' with empty entries removed must leave exactly two parts;
                    // with the sample these are TokenSourceId__70e9fd40-… and TokenId__Operator. A
                    // single # inside a part gives more parts and fails.
                    string[] tokenSplit = attributeMatches[0].Value.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
                    if (tokenSplit != null && tokenSplit.Length == 2)
                    {
                        string[] sourceInfoSplit = tokenSplit[0].Split(new string[] { "__" }, StringSplitOptions.RemoveEmptyEntries);
                        string[] tokenInfoSplit = tokenSplit[1].Split(new string[] { "__" }, StringSplitOptions.RemoveEmptyEntries);
                        // Each part must split on __ into exactly a name and a value, with the
                        // names in this order; TokenId__A__B gives three pieces and fails.
                        if (sourceInfoSplit != null && sourceInfoSplit.Length == 2 && tokenInfoSplit != null && tokenInfoSplit.Length == 2 &&
                            sourceInfoSplit[0] == "TokenSourceId" && tokenInfoSplit[0] == "TokenId")
                        {
                            Guid tokenSourceId = Guid.Empty;
                            bool success = false;
                            // A value that is not a valid guid makes the constructor throw; the
                            // exception is swallowed and parsing ends with false.
                            try
                            {
                                tokenSourceId = new Guid(sourceInfoSplit[1]);
                                success = true;
                            }
                            catch
                            {
                            }
                            if (success)
                            {
                                tokenInfo.TokenSourceId = tokenSourceId;
                                tokenInfo.TokenId = tokenInfoSplit[1];
                                return true;
                            }
                        }
                    }
                }
            }
            tokenInfo = null;
            return false;
        }
    }
}

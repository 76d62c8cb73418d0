/*
 * Lists the token kinds of HTML text: tag delimiters, names, equal signs, atoms, text, comments
 * and EOF.
 */
using System.Windows;
using System.Media;
using System.Windows.Controls;

namespace WpfRichText
{
    enum HtmlTokenType
    {
        OpeningTagStart,
        ClosingTagStart,
        TagEnd,
        EmptyTagEnd,
        EqualSign,
        Name,
        Atom,
        Text,
        Comment,
        EOF
    }
}

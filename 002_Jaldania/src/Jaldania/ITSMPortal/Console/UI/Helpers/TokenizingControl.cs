/*
 * Rich text box that turns text of the form {n} into embedded token elements when n is a key of
 * TokenObjects, and shows them with TokenTemplate. On each text change, the runs of every affected
 * paragraph are scanned. Each run is split around the tokens it recognises, and a UI container is
 * inserted whose Tag holds the original text. TokinizedText rebuilds plain text from runs and
 * tags, so tokens read back as {n}. Pastes are reduced to plain text.
 */
using Jaldania.ITSMPortal.Console.UI.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
namespace Jaldania.ITSMPortal.Console.UI.Helpers
{
public class TokenizingControl < T > : RichTextBox
{
			private static readonly RoutedUICommand [ ] _formattingCommands ;
			public static readonly DependencyProperty TokenTemplateProperty ;
			public DataTemplate TokenTemplate { get => ( DataTemplate ) GetValue ( TokenTemplateProperty ) ; set => SetValue ( TokenTemplateProperty , value ) ; }
			/// <summary>
			/// Matches a brace-wrapped integer with an optional minus and captures the number.
			/// "{12}" gives group 1 "12", "{-3}" gives "-3", and "{a}" is not matched.
			/// </summary>
			internal static Regex TokenRegex_Replace = new Regex ( @"{(-?\d+)}" , RegexOptions . Compiled | RegexOptions . IgnoreCase ) ;
			public static readonly DependencyProperty TokenObjectsProperty ;
			/// <summary>
			/// CreateTokenContainer looks ids up in this dictionary directly, so it needs to be
			/// assigned before any text containing a match arrives.
			/// </summary>
			public Dictionary < int , T > TokenObjects { get { return ( Dictionary < int , T > ) GetValue ( TokenObjectsProperty ) ; } set { SetValue ( TokenObjectsProperty , value ) ; } }
			/// <summary>
			/// Walks the paragraphs from the document start, first stepping forward if the start is
			/// not inside one. It appends Run text and each InlineUIContainer's Tag, adds nothing
			/// for other inline kinds, and puts Environment.NewLine between paragraphs. Example:
			/// "Hi " plus a token tagged "{1}", then a paragraph "x", gives "Hi {1}", a newline,
			/// "x".
			/// </summary>
			public String TokinizedText { get { String _result = "" ; TextPointer _tr = null ; var _p = Document . ContentStart . Paragraph ; if ( _p == null && ( _tr = Document . ContentStart . GetNextInsertionPosition ( LogicalDirection . Forward ) ) != null ) _p = _tr . Paragraph ; while ( _p != null ) { foreach ( var _i in _p . Inlines ) { if ( _i is Run ) _result += ( _i as Run ) . Text ; else if ( _i is InlineUIContainer ) _result += ( _i as InlineUIContainer ) . Tag . ToString ( ) ; } _tr = _p . ContentEnd . GetNextInsertionPosition ( LogicalDirection . Forward ) ; _p = _tr == null ? null : _tr . Paragraph ; if ( _p != null ) _result += Environment . NewLine ; } return _result ; } }
				/// <summary>
				/// Runs once per closed generic type, so each T gets its own dependency properties
				/// and command bindings. Both properties default to null.
				/// </summary>
				static TokenizingControl ( )
				{
						_formattingCommands = new RoutedUICommand [ ] {
																		 EditingCommands . ToggleBold , // 0
																		 EditingCommands . ToggleItalic , // 1
																		 EditingCommands . ToggleUnderline , // 2
																		 EditingCommands . ToggleSubscript , // 3
																		 EditingCommands . ToggleSuperscript , // 4
																		 EditingCommands . IncreaseFontSize , // 5
																		 EditingCommands . DecreaseFontSize , // 6
																		 EditingCommands . ToggleBullets , // 7
																		 EditingCommands . ToggleNumbering // 8														 
																	 } ;

						TokenTemplateProperty = DependencyProperty . Register ( nameof ( TokenTemplate ) , typeof ( DataTemplate ) , typeof ( TokenizingControl < T > ) , new PropertyMetadata ( ) ) ;

						// Formatting

						foreach ( var _cmd in _formattingCommands )
								CommandManager . RegisterClassCommandBinding ( typeof ( TokenizingControl < T > ) , new CommandBinding ( _cmd , OnFormattingCommand , OnCanExecuteFormattingCommand ) ) ;

						TokenObjectsProperty = DependencyProperty . Register ( nameof ( TokenObjects ) , typeof ( Dictionary < int , T > ) , typeof ( TokenizingControl < T > ) , new PropertyMetadata ( ) ) ;

				}

				public TokenizingControl ( )
				{
						DataObject . AddPastingHandler ( this , TextBoxPasting ) ;

						// Insert tokens when user enters raw '{X}' - eg. keyboard type
						this . TextChanged += OnTokenTextChanged ;

				}

				/// <summary>
				/// Only marks the command handled, so a formatting command reaching this binding
				/// leaves the document unchanged.
				/// </summary>
				private static void OnFormattingCommand ( object sender, ExecutedRoutedEventArgs e )
				{
						e . Handled = true ;
				}

				private static void OnCanExecuteFormattingCommand ( object target, CanExecuteRoutedEventArgs args )
				{
						args . CanExecute = true ;
				}

				/// <summary>
				/// Replaces the document with one paragraph holding an empty Run, so TokinizedText
				/// afterwards returns an empty string.
				/// </summary>
				public void ClearDocument ( )
				{
						var _newParagraph = new Paragraph ( ) ;
						_newParagraph . Inlines . Add ( new Run ( ) ) ;
						var _newFlowDoc = new FlowDocument ( ) ;
						_newFlowDoc . Blocks . Add ( _newParagraph ) ;
						Document = _newFlowDoc ;
				}

				private void TextBoxPasting ( object sender , DataObjectPastingEventArgs e )
				{
						var _textToPaste = e . DataObject . GetData ( DataFormats . Text ) as string ;
						if ( _textToPaste != null )
								InsertTextToCurrentPosition ( _textToPaste ) ;
						// Only the Text format is taken. CancelCommand stops the default paste, so
						// no formatting comes in, and a clipboard without text pastes nothing. The
						// inserted text still raises TextChanged, which turns it into tokens.
						e . CancelCommand ( ) ;
				}

				public void InsertTextToCurrentPosition ( string textToInsert )
				{
						if ( Selection != null )
						{
								Selection . Text = textToInsert ;
								Selection . Select ( Selection . End , Selection . End ) ;
						}
						else // Control not focused yet - append to the end
						{
								Document . ContentEnd . InsertTextInRun ( textToInsert ) ;
						}
				}


				private void OnTokenTextChanged ( object sender, TextChangedEventArgs e )
				{
						// The handler is detached while it edits inlines, because those edits
						// raise TextChanged again. It is reattached at the end.
						TextChanged -= OnTokenTextChanged ;

						var _flowDocument = Document ;

						foreach ( var _textChange in e . Changes )
						{
								var _docStart = _flowDocument . ContentStart ;

								// The range covers only added content. A pure deletion
								// (AddedLength 0) gives an empty range at the change point.
								var _tpStart = _docStart . GetPositionAtOffset ( _textChange . Offset , LogicalDirection . Forward ) ;
								var _tpEnd = _docStart . GetPositionAtOffset ( _textChange . Offset + _textChange . AddedLength , LogicalDirection . Forward ) ;

								var _textChangeRange = new TextRange ( _tpStart , _tpEnd ) ;

								// lookup paragraphs in text change

								var _paragraphs = new List < Paragraph > ( ) ;
								var _textChangeStartParagraph = _textChangeRange . Start . Paragraph ;

								if ( _textChangeStartParagraph != null )
								{
										_paragraphs . Add ( _textChangeStartParagraph ) ;
										// Follows the next insertion position after each paragraph
										// until the range's end paragraph is reached, and stops
										// early if the document ends first.
										while ( _textChangeStartParagraph != _textChangeRange . End . Paragraph )
										{
												var _tpNextIns = _textChangeStartParagraph . ContentEnd . GetNextInsertionPosition ( LogicalDirection . Forward ) ;
												if ( _tpNextIns == null )
														break ;
												_textChangeStartParagraph = _tpNextIns . Paragraph ;
												_paragraphs . Add ( _textChangeStartParagraph ) ;
										}
								}

								// proceed paragraphs

								foreach ( var _paragraph in _paragraphs )
								{

										// collect inline elements in paragraph for processing

										foreach ( var _inline in new List < Inline > ( _paragraph . Inlines . Where ( ( inline ) => inline is Run ) ) )
										{
												// find matches in inline elements

												var _inlines_content = _inline as Run ;

												// The runs were copied into a list first, because
												// the paragraph's inlines are replaced inside this
												// loop.
												var _tokenMatches = TokenRegex_Replace . Matches ( _inlines_content . Text ) ;

												if ( _tokenMatches . Count > 0 )
												{
														// _tokensStart marks where the next plain-text piece
														// begins. A match with an unknown id does not move
														// it, so that match's raw text stays in the
														// following piece.
														var _tokensStart = _inlines_content . ContentStart ;
														bool _remove = false ;
														int _tailIndex = 0 ;

														for ( int i = 0 ; i < _tokenMatches . Count ; i++ )
														{
																var _match = _tokenMatches [ i ] ;
																if ( _match . Success )
																{
																		var _container = CreateTokenContainer ( _match ) ;

																		if ( _container != null )
																		{
																				var _m1_start = _inlines_content . ContentStart . GetPositionAtOffset ( _match . Index ) ;

																				if ( _match . Index >= 0 )
																				{
																						if ( _tokensStart == null )
																								_tokensStart = _m1_start ;

																						// Text from _tokensStart up to the match becomes a
																						// new run, followed by the container. Both are
																						// placed before the original run, so the pieces
																						// stack in order. Example: "Hi {1} and {2}!" with
																						// ids 1 and 2 yields "Hi ", {1}, " and ", {2}, then
																						// the tail "!".
																						var _run = new Run ( new TextRange ( _tokensStart , _m1_start ) . Text ) ;
																						_paragraph . Inlines . InsertBefore ( _inlines_content , _run ) ;
																						_paragraph . Inlines . InsertAfter ( _run , _container ) ;

																						_tokensStart = _m1_start . GetPositionAtOffset ( _match . Length ) ;
																				}
																				else
																				{
																						_paragraph . Inlines . InsertBefore ( _inlines_content , _container ) ;
																				}

																				// Remembers where the text after this token begins; text
																				// after the final token is appended after the
																				// original run.
																				_tailIndex = _match . Index + _match . Length ;

																				_remove = true ;

																		}
																}
														}

														// Text after the last converted token goes after the
														// original run, which is then removed. When a token
														// ends the run, no tail run is added.
														if ( _remove && _tailIndex < _inlines_content . Text . Length )
														{
																var _tailRun = new Run ( _inlines_content . Text . Substring ( _tailIndex ) ) ;
																_paragraph . Inlines . InsertAfter ( _inlines_content , _tailRun ) ;
														}

														if ( _remove )
																_paragraph . Inlines . Remove ( _inlines_content ) ;

												}
										}
								}
						}

						TextChanged += OnTokenTextChanged ;
				}

				/// <summary>
				/// Returns a container that presents TokenObjects[id] through TokenTemplate. It
				/// returns null when the id does not parse as Int32, for example "{99999999999}",
				/// or is not a key, and the text then stays as typed.
				/// </summary>
				private InlineUIContainer CreateTokenContainer ( Match match )
				{
						var _strId = match . Groups [ 1 ] . Value ;
						var _id = - 1 ;

						if ( Int32 . TryParse ( _strId , out _id ) && TokenObjects . ContainsKey ( _id ) )
						{
								var _textBlock = new InlineUIContainer ( new ContentPresenter ( )
								{
										Content = TokenObjects [ _id ] ,
										ContentTemplate = TokenTemplate
								} ) ;
								_textBlock . BaselineAlignment = BaselineAlignment . Center ;
								// Keeps the matched text, such as "{7}", which TokinizedText
								// writes back out.
								_textBlock . Tag = match . Value ;
								return _textBlock ;
						}



						return null ;
				}


		}
}

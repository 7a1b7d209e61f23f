/*
 * Turns text that may hold %...% variable queries and $...$ object queries into an AST under a
 * SourceQueryASTNode, treating every other token as plain text to skip. DoParse resets the
 * resolver and calls MatchSourceNode. A % goes through MatchPercentage to either an escape or
 * MatchVariableQuery (%Var% or %Ns.Var%). A $ goes through MatchDollar to either an escape or
 * MatchObjectQuery and MatchObjectElements, which match a period-separated chain of object names
 * and functions whose arguments may hold nested queries. The optional Resolver classifies and
 * checks each name, and its Push/Pop and Reset calls scope the descriptor context of each nested
 * query. Errors go into ParseData, matching stops at the first failed query, and the partial tree
 * is still handed back.
 */
using System;
using System.Linq;
using Continua.Shared.Descriptors;
using Continua.Shared.Expressions;
using Continua.Shared.Extensions;
using Continua.Stepping.Querying;
using RentaRel.ParserFramework;

namespace Continua.Querying.Parser {
	/// <summary>
	/// Parser for Continua's variable query format. It is used for all variable based paths in Continua.
	/// It also can be used to parse build rule variable replacements.
	/// </summary>
	public class QueryParser : BaseParser<QueryTokenKind, QueryASTNodeType, QueryParserError> {
		/// <summary>
		/// Root of the tree being built. MatchSourceNode creates it, DoParse hands it to the parse
		/// data and then nulls it, so each parse starts with a new root.
		/// </summary>
		private SourceQueryASTNode _sourceASTNode;

		/// <summary>
		/// Gets or sets the resolver used during query parsing. This resolver is used for validating the namespaces, variables and values during parsing.
		/// </summary>
		/// <value>The resolver.</value>
		public Continua.Stepping.Querying.IResolver<QueryASTNodeType> Resolver { get; set; }

		/// <summary>
		/// Creates a Query Lexer reference.
		/// </summary>
		/// <param name="source">Source text.</param>
		/// <returns><see cref="BaseLexer"/></returns>
		protected override BaseLexer<QueryTokenKind> CreateLexer(ITextReader source) {
			return new QueryLexer(source);
		}

		/// <summary>
		/// Parses the data given using the configured resolver.
		/// </summary>
		/// <param name="parseData">Parse data results.</param>
		protected override void DoParse(IParseData<QueryASTNodeType, QueryParserError> parseData) {
			try {
				// Clears resolver state left from an earlier parse before any name is looked up.
				Resolver?.Reset();

				MatchSourceNode();
			} finally { //always do these - so we have an ast to work with
				// Runs on success, on a false return and on an exception after the root exists, so
				// callers always get whatever tree was built together with its range.
				parseData.Range = _sourceASTNode.TextRange;
				parseData.AST = _sourceASTNode;

				_sourceASTNode = null;
			}
		}

		/// <summary>
		/// Records one error with a roughly 50 character snippet of the input around the failure,
		/// then marks the parent node, and the current node when given, invalid and incomplete.
		/// </summary>
		private void ReportError(QueryParserError errorType, BaseQueryASTNode parentNode,  BaseQueryASTNode currentNode = null) {
			var curPos = CurrentToken?.TextPositionRange?.StartPosition;
			// Suppresses a new error when the last recorded one ends after the current token
			// starts. For example, when ResolveVariableQueryText has already reported an unknown
			// name and MatchVariableQuery then fails its period check on that same token, only the
			// first message is kept.
			if (ParseData.HasErrors() && ParseData.Errors[ParseData.Errors.Count - 1].TextPositionRange.EndPosition.Offset > curPos.Offset) {
				return;
			}
			// The snippet is built from the previous token, a ^ marker, and the current token,
			// with extra input text on either side.
			string curValue = PrevToken?.ToString() ?? string.Empty;
			string nextValue = CurrentToken?.ToString() ?? string.Empty;

			string prevStrValue = string.Empty;
			string nextStrValue = string.Empty;
			const int reqLength = 50;
			int curParseLength = curValue.Length + nextValue.Length;
			// Half of whatever is left of the 50 characters goes on each side. With a 3 character
			// previous token and a 1 character current token, that is (50 - 4) / 2 = 23. Once the
			// two tokens total 49 or more characters, no surrounding text is added.
			int sidesLength = (reqLength - curParseLength) / 2;
			if (sidesLength > 0) {
				if (PrevToken != null) {
					// Takes up to sidesLength characters ending where the previous token starts,
					// clamped at offset 0. A token at offset 10 with 23 to spare gives start 0 and
					// length 10.
					var start = Math.Max(0, PrevToken.StartPosition.Offset - sidesLength);
					var length = Math.Min(PrevToken.StartPosition.Offset, sidesLength);
					prevStrValue = Lexer.SubString(start, length);
				}
				if (CurrentToken != null) {
					// The trailing context is read from the current token's end offset onward.
					nextStrValue = Lexer.SubString(Math.Max(1, CurrentToken.EndPosition.Offset), sidesLength);
				}
			}
			var indicator = "^".ToString();
			
			string errorPos = prevStrValue + curValue + indicator + nextValue + nextStrValue;
			var value = CurrentToken.Value;
			// A token with no text, such as EOF, is named by its kind in angle brackets, so the
			// message shows <EOF> instead of an empty value.
			if (value.IsNullOrEmpty()) {
				value = "<" + Enum.GetName(CurrentToken.TokenKind.GetType(), CurrentToken.TokenKind) + ">";
			}
			// The final message is the error text, then " - ", then the quoted snippet.
			var msg = GetErrorString(errorType, value) + " - \"" + errorPos + "\"";
			var endPos = CurrentToken?.TextPositionRange?.EndPosition;

			var parseError = new ParseError<QueryParserError>(msg, curPos, endPos, errorType);

			ParseData.Errors.Add(parseError);

			parentNode.IsInvalid = true;
			parentNode.IsComplete = false;

			if (currentNode == null) {
				return;
			}

			currentNode.IsInvalid = true;
			currentNode.IsComplete = false;
		}

		/// <summary>
		/// Maps each error kind to its message, inserting the token text where the message names
		/// what was found.
		/// </summary>
		protected override string GetErrorString(QueryParserError errorType, string currentTokenValue = "") {
			switch (errorType) {
				case QueryParserError.ExpectedClosingPercent:
					return "Expected closing % to end the object expression. To use % as part of a field value, escape it with another %. ie. %%.";
				case QueryParserError.ExpectedClosingDollar:
					return "Expected closing $ to end the object expression. To use $ as part of a field value, escape it with another $. ie. $$.";
				case QueryParserError.ExpectedPercent:
					return "Expected '%' but got : [" + currentTokenValue + "].";
				case QueryParserError.ExpectedText:
					return "Expected text but got : [" + currentTokenValue + "].";
				case QueryParserError.ExpectedPeriod:
					return "Expected . but got : [" + currentTokenValue + "].";
				case QueryParserError.ExpectedPeriodOrPercent:
					// Only this message substitutes EOF when the token text is empty.
					return "Expected . or % but got : " + (currentTokenValue == string.Empty ? "EOF" : currentTokenValue) + ".";
				case QueryParserError.ExpectedCloseBracket:
					return "Expected ] but got : " + currentTokenValue + ".";
				case QueryParserError.ExpectedCloseParenthesis:
					return "Expected ) but got: " + currentTokenValue + ".";
				case QueryParserError.ExpectedCloseParenthesisOrComma:
					return "Expected ) or , but got: " + currentTokenValue + ".";
				case QueryParserError.ExpectedPeriodOrDollar:
					return "Expected . or $ but got: " + currentTokenValue + ".";
				case QueryParserError.ExpectedOpenBracketOrOpenParenthesisOrPeriodOrDollar:
					return "Expected [, (, . or $ but got: " + currentTokenValue + ".";
				case QueryParserError.ExpectedTextOrPercentOrQuoteOrComma:
					return "Expected text, %, , or \" but got: " + currentTokenValue + ".";
				case QueryParserError.ExpectedQuoteOrPercent:
					return "Expected \" or % but got: " + currentTokenValue + ".";
				case QueryParserError.ExpectedQuote:
					return "Expected \" but got: " + currentTokenValue + ".";
				case QueryParserError.ExpectedOpenParenthesis:
					return "Expected ( but got: " + currentTokenValue + ".";
				case QueryParserError.ExpectedOpenBrackets:
					return "Expected [ but got: " + currentTokenValue + ".";
				case QueryParserError.ExpectedFunction:
					return "Can not call " + currentTokenValue + " as a function.";
				case QueryParserError.ExpectedCollection:
					return "Can not call " + currentTokenValue + " as a collection.";
				case QueryParserError.UnknownNamespace:
					return "Unknown Namespace : " + currentTokenValue + ".";
				case QueryParserError.UnknownVariableName:
					return "Unknown Variable : " + currentTokenValue + ".";
				case QueryParserError.UnknownFunction:
					return "Unknown Function : " + currentTokenValue + ".";
				case QueryParserError.UnknownObjectName:
					return "Unknown object : " + currentTokenValue + ".";
				case QueryParserError.UnknownCollectionIndex:
					return "Unknown collection index : " + currentTokenValue + ".";
				case QueryParserError.UnknownCollection:
					return "Unknown collection : " + currentTokenValue + ".";
				// Any kind without its own case gets this generic text.
				default:
					return "Unknown Error Type";
			}
		}

		/// <summary>
		/// Builds a node of the requested type, using newNodeValue or else the current token's
		/// text. Nodes for variable queries, namespaces and variable names take the resolver's
		/// current namespace descriptor as their context, and all other node types take its current
		/// object descriptor.
		/// </summary>
		private BaseQueryASTNode CreateASTNode(QueryASTNodeType nodeType, TextPosition startPosition = null, string newNodeValue = null) {
			BaseQueryASTNode astNode;
			var nodeValue = newNodeValue ?? CurrentToken.Value;
			IDescriptor contextDescriptor;
			switch (nodeType) {
				case QueryASTNodeType.Escape:
					contextDescriptor = Resolver?.CurrentObjectDescriptor;
					astNode = new EscapeASTNode(nodeValue, contextDescriptor);
					break;
				case QueryASTNodeType.VariableQuery:
					contextDescriptor = Resolver?.CurrentNamespaceDescriptor;
					astNode = new VariableQueryASTNode(contextDescriptor);
					break;
				case QueryASTNodeType.Namespace:
					contextDescriptor = Resolver?.CurrentNamespaceDescriptor;
					astNode = new NamespaceQueryASTNode(nodeValue, contextDescriptor);
					break;
				case QueryASTNodeType.VariableName:
					contextDescriptor = Resolver?.CurrentNamespaceDescriptor;
					astNode = new VariableNameQueryASTNode(nodeValue, contextDescriptor);
					break;
				case QueryASTNodeType.ObjectQuery:
					contextDescriptor = Resolver?.CurrentObjectDescriptor;
					astNode = new ObjectQueryASTNode(contextDescriptor);
					break;
				case QueryASTNodeType.ObjectName:
					contextDescriptor = Resolver?.CurrentObjectDescriptor;
					astNode = new ObjectNameQueryASTNode(nodeValue, contextDescriptor);
					break;
				case QueryASTNodeType.Function:
					contextDescriptor = Resolver?.CurrentObjectDescriptor;
					astNode = new FunctionQueryASTNode(nodeValue, contextDescriptor);
					break;
				case QueryASTNodeType.Parameter:
					contextDescriptor = Resolver?.CurrentObjectDescriptor;
					astNode = new ParameterQueryASTNode(contextDescriptor);
					break;
				case QueryASTNodeType.Literal:
					contextDescriptor = Resolver?.CurrentObjectDescriptor;
					astNode = new LiteralQueryASTNode(nodeValue, contextDescriptor);
					break;
				case QueryASTNodeType.Path:
					contextDescriptor = Resolver?.CurrentObjectDescriptor;
					astNode = new PathASTNode(nodeValue, contextDescriptor);
					break;
				case QueryASTNodeType.Source:
				default:
					// The root Source node is never made here; MatchSourceNode constructs it
					// directly.
					throw new ArgumentOutOfRangeException(nameof(nodeType), nodeType, null);
			}
			// The node gets a clone of the current token's range rather than the token's own range
			// object, and callers then move its ends. startPosition lets a node span several
			// tokens, for example from the opening % or $.
			astNode.TextPositionRange = (ITextPositionRange)CurrentToken.TextPositionRange.Clone();

			if (startPosition != null) {
				astNode.TextPositionRange.StartPosition = startPosition;
			}

			return astNode;
		}
		
		#region matching functions

		/// <summary>
		/// Matches the source node
		/// </summary>
		/// <returns></returns>
		private bool MatchSourceNode() {
			// Loads the first token, so the root's range starts at the first token.
			AdvanceToNext();
			var contextDescriptor = Resolver?.CurrentObjectDescriptor;
			_sourceASTNode = new SourceQueryASTNode(contextDescriptor);
			_sourceASTNode.TextPositionRange = new TextPositionRange(CurrentToken.StartPosition);
			// Scans to EOF. Only % and $ start a query, and any other token is plain text that is
			// stepped over. The first failed query stops the scan, and in that case the root's end
			// position is never set.
			while (CurrentToken.TokenKind != QueryTokenKind.EOF) {
				switch (CurrentToken.TokenKind) {
					case QueryTokenKind.Percent:
						if (!MatchPercentage(_sourceASTNode)) {
							return false;
						}
						break;
					case QueryTokenKind.Dollar:
						if (!MatchDollar(_sourceASTNode)) {
							return false;
						}
						break;
					default:
						AdvanceToNext();
						break;
				}
			}
			_sourceASTNode.TextPositionRange.EndPosition = CurrentToken.EndPosition;
			return true;
		}

		/// <summary>
		/// Matches the dollar node
		/// </summary>
		/// <param name="parentNode">Parent node.</param>
		/// <returns>True if this is a dollar node - created, False if it failed to match this.</returns>
		private bool MatchDollar(BaseQueryASTNode parentNode) {
			// The start is captured before the $ is consumed. Callers must only call this while
			// the current token is $, otherwise it throws.
			var startPos = CurrentToken.StartPosition;
			if (!AdvanceToNextIf(QueryTokenKind.Dollar)) {
				throw new Exception("MatchDollar expected to be called when the current token is a dollar.");
			}

			//is it an escaped double dollars.
			if (CurrentToken.TokenKind == QueryTokenKind.Dollar) {
				// For "$$", the second $ is left as the current token, so the closing-$ check
				// below consumes it and the pair becomes a single Escape node.
				parentNode.ChildNodes.Add(CreateASTNode(QueryASTNodeType.Escape, startPos));
			}
			else {
				if (!MatchObjectQuery(parentNode, startPos)) {
					return false;
				}
			}
			// Every object query, and every $$ escape, must end with a $ token.
			if (!AdvanceToNextIf(QueryTokenKind.Dollar)) {
				ReportError(QueryParserError.ExpectedClosingDollar, parentNode);
				return false;
			}
			parentNode.TextPositionRange.StartPosition = startPos;
			// Widens the parent's range to run from the opening $ to the lexer's current position.
			parentNode.TextPositionRange.EndPosition = Lexer.TextPosition;
			return true;
		}

		/// <summary>
		/// Matches the object query
		/// </summary>
		/// <param name="parentNode">Parent node.</param>
		/// <param name="startPos">Start position.</param>
		/// <returns>True if this is an object query node - created, False if it failed to match this.</returns>
		private bool MatchObjectQuery(BaseQueryASTNode parentNode, TextPosition startPos) {
			// The node is added to the parent before matching, so a failed query still appears in
			// the tree.
			var nodeASTNode = (ObjectQueryASTNode)CreateASTNode(QueryASTNodeType.ObjectQuery);
			parentNode.ChildNodes.Add(nodeASTNode);
			// Saves the resolver's context and starts lookups at the root object descriptor. The
			// Pop in finally restores it on success, failure or exception, so a $...$ nested in a
			// function argument does not disturb the chain around it.
			Resolver?.Push();
			Resolver?.ResetToRootObjectDescriptor();
			try {
				if (!CurrentToken.IsKind(QueryTokenKind.Text)) {
					// The first token after $ must be text. For "$.$" the current token is "." and
					// the next is $, so the error is ExpectedText; any other non-text token gives
					// ExpectedClosingDollar.
					if (Lexer.PeekNext().IsKind(QueryTokenKind.Dollar)) {
						ReportError(QueryParserError.ExpectedText, parentNode);
						return false;
					}
					ReportError(QueryParserError.ExpectedClosingDollar, parentNode);
					return false;
				}
				if (!MatchObjectElements(nodeASTNode, startPos)) {
					return false;
				}
			}
			finally {
				Resolver?.Pop();
				nodeASTNode.TextPositionRange.StartPosition = startPos;
				nodeASTNode.TextPositionRange.EndPosition = Lexer.TextPosition;
			}
			return true;
		}

		/// <summary>
		/// Matches the object elements recursive
		/// </summary>
		/// <param name="parentNode">Parent node.</param>
		/// <param name="startPos">Start position.</param>
		/// <returns>True if the object elements were matched, False if it failed to match.</returns>
		private bool MatchObjectElements(BaseQueryASTNode parentNode, TextPosition startPos) {
			// Loops over one element per pass until the current token is the closing $. Each
			// element must be text. A name followed by "(" is taken as a function and any other
			// name as an object name, though the resolver may change that choice.
			TextPosition lastNodeStartPos = startPos;

			do {
				var nextToken = Lexer.PeekNext();
				if (CurrentToken.TokenKind != QueryTokenKind.Text) {
					// When the current token is not text, the error depends on what comes next. If
					// the token is not EOF and the next token is not $, the error is
					// UnknownObjectName after a period and ExpectedClosingDollar otherwise. In the
					// remaining cases the error is ExpectedText.
					if (!CurrentToken.IsKind(QueryTokenKind.EOF) && nextToken.IsKind(QueryTokenKind.Dollar) == false) {
						if (PrevToken.IsKind(QueryTokenKind.Period)) {
							ReportError(QueryParserError.UnknownObjectName, parentNode);
							return false;
						}
						ReportError(QueryParserError.ExpectedClosingDollar, parentNode);
						return false;
					}
					ReportError(QueryParserError.ExpectedText, parentNode);
					return false;
				}

				QueryASTNodeType nodeType;
				if (nextToken.TokenKind == QueryTokenKind.OpenParenthesis) {
					nodeType = QueryASTNodeType.Function;
				}
				else {
					nodeType = QueryASTNodeType.ObjectName;
				}

				//is it a valid object/function name
				IDescriptor resolvedData = null;
				// Captured before Resolve so the created node records the descriptor the name was
				// looked up in.
				var currentDescriptor = Resolver?.CurrentObjectDescriptor;
				// nodeType is passed by ref, so the resolver can reclassify the name. Any result
				// other than Function or ObjectName is reported as an unknown object name.
				var resolved = Resolver != null && Resolver.Resolve(CurrentToken.Value, ref nodeType, out resolvedData);
				if (nodeType != QueryASTNodeType.Function && nodeType != QueryASTNodeType.ObjectName) {
					ReportError(QueryParserError.UnknownObjectName, parentNode);
					return false;
				}
				if (resolved) {
					if (resolvedData != null) {
						// The resolved descriptor has its Name overwritten with the text exactly
						// as written in the query.
						resolvedData.Name = CurrentToken.Value;
					}
				}
				else {
					// An unresolved name still gets a node spanning from the element start, so the
					// tree marks the bad name, and then matching stops with UnknownObjectName or
					// UnknownFunction.
					switch (nodeType) {
						case QueryASTNodeType.ObjectName:
							var objASTNode = (ObjectNameQueryASTNode)CreateASTNode(QueryASTNodeType.ObjectName);
							parentNode.ChildNodes.Add(objASTNode);
							objASTNode.TextPositionRange.StartPosition = lastNodeStartPos;
							objASTNode.TextPositionRange.EndPosition = CurrentToken.EndPosition;

							ReportError(QueryParserError.UnknownObjectName, parentNode, objASTNode);
							return false;
						case QueryASTNodeType.Function:
							var funcASTNode = (FunctionQueryASTNode) CreateASTNode(QueryASTNodeType.Function);
							parentNode.ChildNodes.Add(funcASTNode);
							funcASTNode.TextPositionRange.StartPosition = lastNodeStartPos;
							funcASTNode.TextPositionRange.EndPosition = CurrentToken.EndPosition;

							ReportError(QueryParserError.UnknownFunction, parentNode, funcASTNode);
							return false;
					}
				}
				switch (nodeType) {
					case QueryASTNodeType.ObjectName:
						if (!MatchObjectName(parentNode, resolvedData, lastNodeStartPos, currentDescriptor)) {
							return false;
						}
						break;
					case QueryASTNodeType.Function:
						if (!MatchFunction(parentNode, resolvedData, lastNodeStartPos, currentDescriptor)) {
							return false;
						}
						break;
					default:
						ReportError(QueryParserError.ExpectedOpenBracketOrOpenParenthesisOrPeriodOrDollar, parentNode);
						return false;
				}

				// A period starts the next element. A period followed directly by $, as in
				// "$Obj.$", is reported as ExpectedText.
				if (AdvanceToNextIf(QueryTokenKind.Period)) {
					lastNodeStartPos = CurrentToken.StartPosition;
					if (CurrentToken.TokenKind == QueryTokenKind.Dollar) {
						ReportError(QueryParserError.ExpectedText, parentNode);
						return false;
					}
				}
				else {
					// Without a period the element must be followed by the closing $. Otherwise
					// the error is pinned on the last child node, which is the element just
					// matched.
					if (CurrentToken.TokenKind != QueryTokenKind.Dollar) {
						var prevNode = (BaseQueryASTNode) parentNode.ChildNodes[parentNode.ChildNodeCount - 1];
						ReportError(QueryParserError.ExpectedPeriodOrDollar, parentNode, prevNode);
						return false;
					}
				}
			} while (CurrentToken.TokenKind != QueryTokenKind.Dollar);
			return true;
		}

		/// <summary>
		/// Matches the object name
		/// </summary>
		/// <param name="parentNode">Parent node.</param>
		/// <param name="descriptor">Descriptor.</param>
		/// <param name="nodeStartPos">Node start position.</param>
		/// <param name="contextDescriptor">Context Descriptor</param>
		/// <returns>True if the object name was found, False if it failed to match.</returns>
		private bool MatchObjectName(BaseQueryASTNode parentNode, object descriptor, TextPosition nodeStartPos, IDescriptor contextDescriptor) {
			// The node starts at the element's start position, which after a period is the first
			// token of that element.
			var node = (ObjectNameQueryASTNode)CreateASTNode(QueryASTNodeType.ObjectName, nodeStartPos);
			node.ContextDescriptor = contextDescriptor;
			
			// Consumes the name token. The node is added to the parent only after this succeeds.
			if (!AdvanceToNextIf(QueryTokenKind.Text)) {
				ReportError(QueryParserError.ExpectedText, parentNode);
				return false;
			}
			
			parentNode.ChildNodes.Add(node);
			node.TextPositionRange.EndPosition = CurrentToken.EndPosition;
			node.Descriptor = (IDescriptor)descriptor;
			return true;
		}

		/// <summary>
		/// Matches the function.
		/// </summary>
		/// <param name="parentNode">Parent node.</param>
		/// <param name="descriptor">Descriptor.</param>
		/// <param name="nodeStartPos">Node start position.</param>
		/// <returns>True if the function was found, False if it failed to match.</returns>
		/// <param name="contextDescriptor">Context Descriptor</param>
		private bool MatchFunction(BaseQueryASTNode parentNode, object descriptor, TextPosition nodeStartPos, IDescriptor contextDescriptor) {
			// The finally block sets this node's end position even on early returns, although the
			// node is only attached to the parent once the name and parentheses are accepted.
			var node = (FunctionQueryASTNode)CreateASTNode(QueryASTNodeType.Function);
			node.ContextDescriptor = contextDescriptor;

			try {
				// The resolved descriptor must describe a function. A name resolved as something
				// else, or one with no descriptor, is reported with ExpectedFunction.
				if (!(descriptor is IFunctionDescriptor funcDescriptor)) {
					ReportError(QueryParserError.ExpectedFunction, parentNode);
					return false;
				}
				var paramdefs = funcDescriptor.GetParameterTypes();
				var hasRequiredParameters = paramdefs.Any(x => x.IsRequired);
				if (!AdvanceToNextIf(QueryTokenKind.Text)) {
					ReportError(QueryParserError.ExpectedText, parentNode);
					return false;
				}
				// Parentheses are optional when no parameter is required. "$Obj.Fn$" is accepted
				// if every parameter of Fn is optional, and gives ExpectedOpenParenthesis if any
				// parameter is required.
				var hasOpenParen = AdvanceToNextIf(QueryTokenKind.OpenParenthesis);
				if (!hasOpenParen && hasRequiredParameters) {
					ReportError(QueryParserError.ExpectedOpenParenthesis, parentNode);
					return false;
				}

				node.Descriptor = (IDescriptor)descriptor;
				parentNode.ChildNodes.Add(node);
				node.TextPositionRange.StartPosition = nodeStartPos;

				if (hasOpenParen) {
					// Argument errors are reported by the inner matchers. Here the parent is left
					// marked incomplete but not invalid.
					if (!MatchParameters(node, paramdefs)) {
						parentNode.IsComplete = false;
						parentNode.IsInvalid = false;
						return false;
					}

					if (!AdvanceToNextIf(QueryTokenKind.CloseParenthesis)) {
						ReportError(QueryParserError.ExpectedCloseParenthesis, parentNode);
						return false;
					}
					// Set only after the closing ")" has been consumed.
					node.ParametersCompleted = true;
				}
			}
			finally {
				node.TextPositionRange.EndPosition = Lexer.TextPosition;
			}

			return true;
		}

		/// <summary>
		/// Matches the parameters
		/// </summary>
		/// <param name="parentNode">Parent node.</param>
		/// <returns>True if the parameters matched correctly, False if it failed to match.</returns>
		/// <param name="paramDefinitions">Parameter Definitions</param>
		private bool MatchParameters(BaseQueryASTNode parentNode, ParameterDefinition[] paramDefinitions) {
			var startPos = CurrentToken.StartPosition;

			EatWhiteSpace();

			// Whitespace-only or empty parentheses are accepted here, and the ")" is left for
			// MatchFunction to consume.
			if (CurrentToken.TokenKind == QueryTokenKind.CloseParenthesis) { //then this is an empty paren - which is valid
				return true;
			}

			if (!MatchParameterNodes(parentNode)) {
				return false;
			}
			EatWhiteSpace();
			return true;
		}

		private void EatWhiteSpace() {
			// EOF is not whitespace, so the loop always stops at the end of input.
			while (CurrentToken.TokenKind == QueryTokenKind.WhiteSpace) {
				AdvanceToNext();
			}
		}

		/// <summary>
		/// Matches the parameter nodes recursive
		/// </summary>
		/// <param name="parentNode">Parent node.</param>
		/// <returns>True if all the parameter nodes matched, False if it failed to match.</returns>
		private bool MatchParameterNodes(BaseQueryASTNode parentNode) {
			// Each argument list resolves from the root object descriptor, so a $...$ inside an
			// argument does not inherit the function's context. Pop restores that context for the
			// rest of the chain.
			Resolver?.Push();
			Resolver?.ResetToRootObjectDescriptor();
			try {
				// The first parameter node is created and added before any argument is read, so
				// "Fn( , x)" still yields an empty first parameter.
				var paramNode = (ParameterQueryASTNode)CreateASTNode(QueryASTNodeType.Parameter);
				if (paramNode == null) {
					throw new NullReferenceException("Unable to create parameter node in MatchParameterNodesRecursive.");
				}

				try {
					parentNode.ChildNodes.Add(paramNode);
					return MatchParameterNodesRecursive(parentNode, ref paramNode);
				}
				finally {
					// paramNode is passed by ref and is replaced at each comma, so this end
					// position is set on the last parameter node, not the first.
					paramNode.TextPositionRange.EndPosition = CurrentToken.StartPosition;
				}
			}
			finally {
				Resolver?.Pop();
			}
		}

		/// <summary>
		/// Matches the parameter nodes recursive
		/// </summary>
		/// <param name="parentNode">Parent node.</param>
		/// <param name="parameterNode">Parameter node.</param>
		/// <returns>True if all the Parameter Nodes match, False if it failed to match.</returns>
		private bool MatchParameterNodesRecursive(BaseQueryASTNode parentNode, ref ParameterQueryASTNode parameterNode) {
			// Handles one item per call and recurses until ")". Each comma makes a new Parameter
			// node the current one, so later values attach to it. For example, Fn(a, "b c",
			// %Ns.V%) yields three parameter nodes: a literal a, a string literal b c, and a
			// variable query.
			EatWhiteSpace();
			switch (CurrentToken.TokenKind) {
				case QueryTokenKind.Percent:
					if (!MatchPercentage(parameterNode)) {
						return false;
					}
					parameterNode.TextPositionRange.EndPosition = Lexer.TextPosition;
					break;
				case QueryTokenKind.Dollar:
					if (!MatchDollar(parameterNode)) {
						return false;
					}
					parameterNode.TextPositionRange.EndPosition = Lexer.TextPosition;
					break;
				case QueryTokenKind.Quote:
					if (!MatchLiteralParameterValue(parameterNode)) {
						return false;
					}
					parameterNode.IsString = true;
					parameterNode.TextPositionRange.EndPosition = Lexer.TextPosition;
					break;
				case QueryTokenKind.Comma:
					parameterNode = CreateASTNode(QueryASTNodeType.Parameter) as ParameterQueryASTNode;
					parentNode.ChildNodes.Add(parameterNode);
					AdvanceToNext();
					break;
				case QueryTokenKind.Text:
					if (!MatchLiteralParameterValue(parameterNode)) {
						return false;
					}
					parameterNode.TextPositionRange.EndPosition = Lexer.TextPosition;
					break;
				// Running into EOF or any other token before ")" ends here with
				// ExpectedTextOrPercentOrQuoteOrComma.
				default:
					ReportError(QueryParserError.ExpectedTextOrPercentOrQuoteOrComma, parentNode);
					return false;
			}
			EatWhiteSpace();
			// Recursion depth grows with the number of items in the argument list.
			if (CurrentToken.TokenKind != QueryTokenKind.CloseParenthesis && MatchParameterNodesRecursive(parentNode, ref parameterNode) == false) {
				return false;
			}
			return true;
		}

		private bool MatchLiteralParameterValue(ParameterQueryASTNode parameterNode) {
			TextPosition startPosition;
			var startTokenKind = CurrentToken.TokenKind;
			// For a quoted value, a backslash and the token right after it are skipped together,
			// so an escaped quote does not end the string.
			if (startTokenKind == QueryTokenKind.Quote) {
				startPosition = Lexer.TextPosition;
				AdvanceToNext(); // " whatever." kind of thing.
				AdvanceToNext(new[] { QueryTokenKind.Quote, QueryTokenKind.BackSlash });
				while (CurrentToken.TokenKind == QueryTokenKind.BackSlash) {
					AdvanceToNext(); //Move past the backslash
					AdvanceToNext(); //Move past the escaped thing.
					AdvanceToNext(new[] { QueryTokenKind.Quote, QueryTokenKind.BackSlash });
				}
			} else {
				// An unquoted value runs up to the next comma, ")" or whitespace.
				startPosition = CurrentToken.StartPosition;
				AdvanceToNext(new[] { QueryTokenKind.Comma, QueryTokenKind.CloseParenthesis, QueryTokenKind.WhiteSpace });
			}

			//All non escaped strings are considered valid.
			var literalASTNode = new LiteralQueryASTNode(Lexer.SubString(startPosition.Offset, Lexer.TextPosition.Offset - startPosition.Offset - 1).Unescape(true), null);
			literalASTNode.TextPositionRange.StartPosition = startPosition;
			literalASTNode.TextPositionRange.EndPosition = CurrentToken.StartPosition;
			parameterNode.ChildNodes.Add(literalASTNode);
			if (startTokenKind == QueryTokenKind.Quote) {
				// A quoted value must end with a quote, otherwise ExpectedQuote is reported.
				if (!AdvanceToNextIf(QueryTokenKind.Quote)) {
					ReportError(QueryParserError.ExpectedQuote, parameterNode);
					return false;
				}
			} else {
				EatWhiteSpace();
				// After an unquoted value and any whitespace, only ")" or a comma may follow.
				// "Fn(a b)" therefore fails at b with ExpectedCloseParenthesis.
				if (!new[] { QueryTokenKind.CloseParenthesis, QueryTokenKind.Comma }.Contains(CurrentToken.TokenKind)) {
					ReportError(QueryParserError.ExpectedCloseParenthesis, parameterNode);
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Matches the percentage
		/// </summary>
		/// <param name="parentNode">Parent node.</param>
		/// <returns>
		///   <c>true</c> if this match found, matched, and hasn't had an error. <c>false</c> if no match was found.
		/// </returns>
		private bool MatchPercentage(BaseQueryASTNode parentNode) {
			// Callers must only call this while the current token is %, otherwise it throws. The
			// finally block sets the parent's end to the previous token's end whatever the
			// outcome.
			var parseMatched = false;
			try {
				var startPos = CurrentToken.StartPosition;
				parentNode.TextPositionRange.StartPosition = startPos;

				if (!AdvanceToNextIf(QueryTokenKind.Percent)) {
					throw new Exception("MatchPercentage expected to be called when the current token is a dollar.");
				}

				// "%%" becomes an escape and both percent signs are consumed; any other text is
				// matched as a variable query.
				if (MatchEscapedPercent(parentNode, startPos)) {
					return true;
				}
			
				parseMatched = MatchVariableQuery(parentNode, startPos);
			}
			finally {
				parentNode.TextPositionRange.EndPosition = PrevToken.EndPosition;
			}

			return parseMatched;
		}

		// Matches a namespace or object query, i.e. the part inside the percentage.
		/// <summary>
		/// Matches the variable query
		/// </summary>
		/// <returns>True if the variable query matched, False if it failed to match.</returns>
		/// <param name="parentNode">Parent node.</param>
		/// <param name="startPos">Start position.</param>
		private bool MatchVariableQuery(BaseQueryASTNode parentNode, TextPosition startPos) {
			// The namespace context is reset to the root both before and after (in finally), so
			// each %...% resolves from the root and leaves no namespace context behind.
			Resolver?.ResetToRootNamespaceDescriptor();
			try {
				var variableQueryNode = (VariableQueryASTNode)CreateASTNode(QueryASTNodeType.VariableQuery);
				variableQueryNode.TextPositionRange.StartPosition = startPos;
				parentNode.ChildNodes.Add(variableQueryNode);

				// Text must follow the %. For "%.%" the next token is % and the error is
				// ExpectedText; otherwise it is ExpectedClosingPercent.
				if (CurrentToken.TokenKind != QueryTokenKind.Text) {
					if (Lexer.PeekNext().IsKind(QueryTokenKind.Percent)) {
						ReportError(QueryParserError.ExpectedText, parentNode, variableQueryNode);
						return false;
					}
					ReportError(QueryParserError.ExpectedClosingPercent, parentNode, variableQueryNode);
					return false;
				}

				BaseQueryASTNode innerNode = null;
				QueryASTNodeType nodeType;
				IDescriptor resolvedData;
				var resolved = ResolveVariableQueryText(variableQueryNode, out nodeType, out resolvedData);
				// nodeType comes from the token after the name. A period means a namespace, and
				// anything else is treated as a variable name. The namespace node is added even
				// when unresolved, carrying the invalid and incomplete flags.
				switch (nodeType) {
					case QueryASTNodeType.Namespace:
						var nsDataASTNode = (NamespaceQueryASTNode)CreateASTNode(QueryASTNodeType.Namespace);
						nsDataASTNode.TextPositionRange.StartPosition = startPos;
						nsDataASTNode.IsInvalid = !resolved;
						nsDataASTNode.IsComplete = resolved;
						nsDataASTNode.Descriptor = resolvedData;
						variableQueryNode.ChildNodes.Add(nsDataASTNode);
						AdvanceToNext();
						nsDataASTNode.TextPositionRange.EndPosition = CurrentToken.EndPosition;
						break;
					case QueryASTNodeType.VariableName:
						//Variable name is the next thing to come.
						innerNode = (VariableNameQueryASTNode)CreateASTNode(QueryASTNodeType.VariableName);
						innerNode.TextPositionRange.StartPosition = startPos;
						innerNode.IsInvalid = !resolved;
						innerNode.IsComplete = resolved;
						innerNode.Descriptor = resolvedData;
						variableQueryNode.ChildNodes.Add(innerNode);
						AdvanceToNext();
						var innerEndPos = CurrentToken.EndPosition;
						if (!AdvanceToNextIf(QueryTokenKind.Percent)) {
							ReportError(QueryParserError.ExpectedClosingPercent, variableQueryNode, innerNode);
							parentNode.IsInvalid = true;
							parentNode.IsComplete = false;
							variableQueryNode.TextPositionRange.EndPosition = CurrentToken.EndPosition;
							return false;
						}
						//revert our closing percent to just after the variable name.
						innerNode.TextPositionRange.EndPosition = innerEndPos;
						variableQueryNode.TextPositionRange.EndPosition = innerEndPos;
						return true;
				}
				//we have a namespace next or a error.
				if (!AdvanceToNextIf(QueryTokenKind.Period)) {
					// prevNode may be null when the resolver reclassified the name as neither
					// kind, because in that case no child node was added.
					var prevNode = variableQueryNode.ChildNodes.Count() < 1 ? null : (BaseQueryASTNode)variableQueryNode.ChildNodes[variableQueryNode.ChildNodeCount - 1];
					ReportError(QueryParserError.ExpectedPeriod, variableQueryNode, prevNode);
					parentNode.IsInvalid = true;
					parentNode.IsComplete = false;
					variableQueryNode.TextPositionRange.EndPosition = CurrentToken.EndPosition;
					return false;
				}
				// For "%Ns.%", an empty VariableName placeholder is added so the tree shows where
				// the name is missing, and both ranges end where the unexpected token starts.
				if (CurrentToken.TokenKind != QueryTokenKind.Text) { //variable name is still required
					innerNode = CreateASTNode(QueryASTNodeType.VariableName, null, string.Empty);
					variableQueryNode.ChildNodes.Add(innerNode);
					var prev = (BaseQueryASTNode)variableQueryNode.ChildNodes[variableQueryNode.ChildNodeCount - 1];
					ReportError(QueryParserError.ExpectedText, variableQueryNode, prev);
					parentNode.IsInvalid = true;
					parentNode.IsComplete = false;
					variableQueryNode.TextPositionRange.EndPosition = CurrentToken.StartPosition;
					innerNode.TextPositionRange.EndPosition = CurrentToken.StartPosition;
					return false;
				}

				// The variable name is looked up only when its namespace resolved. Otherwise it is
				// consumed without a node or a lookup, and the namespace error already recorded
				// remains in ParseData.
				if (resolved) {
					innerNode = CreateASTNode(QueryASTNodeType.VariableName);
					variableQueryNode.ChildNodes.Add(innerNode);
					nodeType = QueryASTNodeType.VariableName;
					resolved = Resolver != null && Resolver.Resolve(CurrentToken.Value, ref nodeType, out resolvedData);
					innerNode.IsInvalid = !resolved;
					innerNode.IsComplete = resolved;
					innerNode.Descriptor = resolvedData;
					variableQueryNode.IsInvalid = !resolved;
					variableQueryNode.IsComplete = resolved;
					if (!resolved) {
						var prev = (BaseQueryASTNode)variableQueryNode.ChildNodes[variableQueryNode.ChildNodeCount - 1];
						ReportError(QueryParserError.UnknownVariableName, variableQueryNode, prev);
						parentNode.IsInvalid = true;
						parentNode.IsComplete = false;
						variableQueryNode.TextPositionRange.EndPosition = CurrentToken.EndPosition;
						return false;
					}
				}

				// Steps past the variable name. The closing % must follow.
				AdvanceToNext();
				var tokenEndPos = CurrentToken.EndPosition;
				if (!AdvanceToNextIf(QueryTokenKind.Percent)) {
					var prev = (BaseQueryASTNode)variableQueryNode.ChildNodes[variableQueryNode.ChildNodeCount - 1];
					ReportError(QueryParserError.ExpectedClosingPercent, variableQueryNode, prev);
					parentNode.IsInvalid = true;
					parentNode.IsComplete = false;
					variableQueryNode.TextPositionRange.EndPosition = CurrentToken.EndPosition;
					return false;
				}

				variableQueryNode.TextPositionRange.EndPosition = tokenEndPos;
				if (innerNode != null) {
					innerNode.TextPositionRange.EndPosition = tokenEndPos;
				}
				return true;
			} finally {
				Resolver?.ResetToRootNamespaceDescriptor();
			}
		}

		/// <summary>
		/// Matches the escaped percent
		/// </summary>
		/// <param name="parentNode">Parent node.</param>
		/// <param name="startPos">Start position.</param>
		/// <returns>True if this is an escaped percent - created, False if it did not match or errors were encountered.</returns>
		private bool MatchEscapedPercent(ASTNodeBase<QueryASTNodeType> parentNode, TextPosition startPos) {
			// Only a second % directly after the first counts as an escape. Otherwise it returns
			// false without consuming anything.
			if (CurrentToken.TokenKind != QueryTokenKind.Percent) {
				return false;
			}
			var escapeNode = CreateASTNode(QueryASTNodeType.Escape);
			parentNode.ChildNodes.Add(escapeNode);
			escapeNode.TextPositionRange.StartPosition = startPos;

			// Consumes the second %. The first one was consumed by MatchPercentage.
			AdvanceToNext();
			return true;
		}

		/// <summary>
		/// Finds out if the value currently in name is a namespace or variable.
		/// </summary>
		/// <returns>
		///   <c>true</c> if this resolves correctly, <c>false</c> if it does not resolve correctly.
		/// </returns>
		/// <param name="parentNode">Parent node.</param>
		/// <param name="nodeType">Node type.</param>
		/// <param name="nodeData">Node data. The resolved <see cref="IDescriptor"/>, if any.</param>
		private bool ResolveVariableQueryText(BaseQueryASTNode parentNode, out QueryASTNodeType nodeType, out IDescriptor nodeData) {
			// Chooses the kind from the token after the name. If that token is neither % nor a
			// period, it returns false without calling the resolver or reporting anything, and the
			// caller's closing-% check reports the error.
			nodeData = null;
			switch (Lexer.PeekNext().TokenKind) {
				case QueryTokenKind.Percent:
					nodeType = QueryASTNodeType.VariableName;
					break;
				case QueryTokenKind.Period:
					nodeType = QueryASTNodeType.Namespace;
					break;
				default:
					nodeType = QueryASTNodeType.VariableName;
					return false;
			}
			// The resolver may change nodeType by ref. Any result other than a namespace or a
			// variable name is reported as an unknown variable.
			var resolved = Resolver != null && Resolver.Resolve(CurrentToken.Value, ref nodeType, out nodeData);
			if (nodeType != QueryASTNodeType.VariableName && nodeType != QueryASTNodeType.Namespace) {
				ReportError(QueryParserError.UnknownVariableName, parentNode);
				return false;
			}
			if (resolved) {
				return true;
			}

			// An unresolved name is reported as an unknown namespace or an unknown variable,
			// according to its final kind.
			switch (nodeType) {
				case QueryASTNodeType.Namespace:
					ReportError(QueryParserError.UnknownNamespace, parentNode);
					break;
				case QueryASTNodeType.VariableName:
					ReportError(QueryParserError.UnknownVariableName, parentNode);
					break;
			}
			return false;
		}

		#endregion

	}

}

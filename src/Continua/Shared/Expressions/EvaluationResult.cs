/*
 * Holds the outcome of checking a condition, along with readable messages that explain it. A
 * single result keeps an expression message and an optional expanded-values message, and
 * FullMessage joins the two with a space. A composite result built from a list of child results
 * joins the children's messages with Environment.NewLine, puts an optional intro in front, and
 * caches the combined full text in _fullMessage. The Create helpers build single results,
 * optionally formatting both messages with the same arguments.
 */
using System.Collections.Generic;
using System.Linq;

namespace Continua.Shared.Expressions
{
    public class EvaluationResult
    {
        /// <summary>
        /// Only the list constructor sets this. When it is non-null, FullMessage returns it and
        /// ignores ExpressionMessage and ExpandedValuesMessage.
        /// </summary>
        private string _fullMessage;

        #region Constructors

        /// <summary>
        /// Evaluated defaults to false here, while the other two constructors pass true.
        /// </summary>
        public EvaluationResult(bool conditionMet, bool evaluated = false)
        {
            Evaluated = evaluated;
            ConditionMet = conditionMet;
        }

        public EvaluationResult(bool conditionMet, string expressionMessage, string expandedValuesMessage = null)
            : this(conditionMet, true)
        {
            ExpressionMessage = expressionMessage;
            ExpandedValuesMessage = expandedValuesMessage;
        }

        /// <summary>
        /// Creates a new EvaluationResult for a given list of conditions and preserves all metadata from each condition evaluated.
        /// </summary>
        public EvaluationResult(bool conditionMet, List<EvaluationResult> conditions, string introMessage = null, bool cleanupBuild = false)
            : this(conditionMet, true)
        {
            CleanupBuild = cleanupBuild;

            // For a null or empty list, ExpressionMessage becomes the intro (possibly null) and
            // _fullMessage stays null, so FullMessage falls back to that intro.
            if (conditions == null || conditions.Count < 1)
            {
                ExpressionMessage = introMessage;
                return;
            }

            var listMessage = string.Join(System.Environment.NewLine, conditions.Select(x => x.ExpressionMessage));
            // The intro is joined with no separator: intro "Failed:" with children "A" and "B"
            // gives "Failed:A", a newline, then "B".
            ExpressionMessage = introMessage == null ? listMessage : introMessage + listMessage;

            var listFullMessage = string.Join(System.Environment.NewLine, conditions.Select(x => x.FullMessage));
            // Each child's FullMessage is used here, so nested composite results keep their own
            // cached text.
            _fullMessage = introMessage == null ? listFullMessage : introMessage + listFullMessage;
        }

        #endregion

        #region Properties

        public bool ConditionMet { get; set; }
        public bool Evaluated { get; set; }
        public bool CleanupBuild { get; set; }

        public string FullMessage
        {
            get
            {
                if (_fullMessage != null) return _fullMessage;
                // For example, ExpressionMessage "x > 3" with ExpandedValuesMessage "(2 > 3)"
                // gives "x > 3 (2 > 3)".
                if (string.IsNullOrEmpty(ExpandedValuesMessage)) return ExpressionMessage;
                if (string.IsNullOrEmpty(ExpressionMessage)) return ExpandedValuesMessage;
                return ExpressionMessage + " " + ExpandedValuesMessage;
            }
        }

        public string ExpressionMessage { get; set; }
        public string ExpandedValuesMessage { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Both templates are formatted with the same args, so either can use any placeholder
        /// index.
        /// </summary>
        public static EvaluationResult Create(bool result, string expressionMessageIfFalse, string expandedValuesMessageIfFalse, params object[] args)
        {
            return new EvaluationResult(result, string.Format(expressionMessageIfFalse, args), string.Format(expandedValuesMessageIfFalse, args));
        }

        /// <summary>
        /// Without args, the messages are stored as given and braces are not interpreted.
        /// </summary>
        public static EvaluationResult Create(bool result, string expressionMessageIfFalse, string expandedValuesMessageIfFalse)
        {
            return new EvaluationResult(result, expressionMessageIfFalse, expandedValuesMessageIfFalse);
        }

        #endregion
    }
}

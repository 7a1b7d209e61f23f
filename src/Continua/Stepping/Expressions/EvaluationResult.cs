/*
 * Holds the outcome of checking a condition: whether it was met, whether it was actually
 * evaluated, and text describing the expression and its expanded values. The composite constructor
 * folds child results into one by joining their messages with newlines, optionally after an intro,
 * and caches the joined full message. Without that cache, FullMessage is built on demand from the
 * expression and expanded-values parts. The Create helpers format both message strings with the
 * same argument list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Stepping.Expressions
{
    public class EvaluationResult
    {
        private string _fullMessage;

        /// <summary>
        /// Only this constructor lets a caller leave Evaluated false; the other two chain here with
        /// true.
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

        public EvaluationResult(bool conditionMet, List<EvaluationResult> conditions, string introMessage = null, bool cleanupBuild = false)
            : this(conditionMet, true)
        {
            CleanupBuild = cleanupBuild;
            // With no children, only the intro becomes the expression message and _fullMessage
            // stays null, so FullMessage later falls back to ExpressionMessage.
            if (conditions == null || conditions.Count < 1)
            {
                ExpressionMessage = introMessage;
                return;
            }

            var exprMsgs = string.Join(Environment.NewLine, conditions.Select(x => x.ExpressionMessage));
            // The intro is prepended with no separator: intro "All of: " with children "a" and "b"
            // gives "All of: a", a newline, then "b".
            ExpressionMessage = introMessage == null
                                    ? exprMsgs
                                    : string.Format("{0}{1}", introMessage, exprMsgs);


            var fullMsgs = string.Join(Environment.NewLine, conditions.Select(x => x.FullMessage));
            _fullMessage = introMessage == null
                               ? fullMsgs
                               : string.Format("{0}{1}", introMessage, fullMsgs);
        }

        public bool ConditionMet { get; set; }
        public bool Evaluated { get; set; }
        public bool CleanupBuild { get; set; }

        public string FullMessage
        {
            get
            {
                // A cached value from the composite constructor wins over any later change to
                // ExpressionMessage or ExpandedValuesMessage.
                if (_fullMessage != null)
                {
                    return _fullMessage;
                }

                if (string.IsNullOrEmpty(ExpandedValuesMessage))
                {
                    return ExpressionMessage;
                }

                // For example "x == 1" and "(x is 2)" give "x == 1 (x is 2)"; if only one part is
                // non-empty, that part is returned alone.
                return string.IsNullOrEmpty(ExpressionMessage) 
                           ? ExpandedValuesMessage 
                           : string.Format("{0} {1}", ExpressionMessage, ExpandedValuesMessage);
            }
        }
        
        public string ExpressionMessage { get; set; }
        public string ExpandedValuesMessage { get; set; }

        public static EvaluationResult Create(bool result, string expressionMessageIfFalse, string expandedValuesMessageIfFalse, params object[] args)
        {
            // Both format strings draw on the same args array, so {0} refers to the same value in
            // each message.
            return new EvaluationResult(result, string.Format(expressionMessageIfFalse, args), string.Format(expandedValuesMessageIfFalse, args));
        }

        public static EvaluationResult Create(bool result, string expressionMessageIfFalse, string expandedValuesMessageIfFalse)
        {
            return new EvaluationResult(result, expressionMessageIfFalse, expandedValuesMessageIfFalse);
        }
    }
}

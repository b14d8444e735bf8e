/*
 * Transforms a string read from a configured source by prepending, appending, replacing, deleting,
 * inserting text around matches, or cutting everything before or after a match. When an output
 * name is set, the result goes into a run variable and a response property. OnRun resolves the
 * source and substitutes variables into the search and new text. Process then sends the work
 * either to the .NET regex helpers or to ProcessLiteralWildcards, a character-by-character matcher
 * for literal and wildcard syntax. That matcher keeps a list of candidate tokens and advances each
 * through MatchCharacter or MatchLineEnd until one succeeds, and then Transform writes the edited
 * text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Microsoft.CSharp.RuntimeBinder;
using Seagull.Framework;
using Seagull.Framework.Collections;
using Seagull.Framework.Extensions;
using Seagull.Framework.Serialization;
using Seagull.Framework.Utility;
using Seagull.Integrations.Properties;

namespace Seagull.Integrations.Actions
{
    [Serializable, XmlRoot("StringTransformAction")]
    public class StringTransformAction : IntegrationAction
    {
        /// <summary>
        /// Defaults are assigned first, so every property holds a value before XML deserialization
        /// or configuration overwrites it. Output is then replaced with a fresh target, separate
        /// from the field initializer's instance.
        /// </summary>
        public StringTransformAction()
        {
            InitializeProperties_StringTransformAction();

            Output = new DataTarget();
        }

        /// <summary>
        /// Where OnRun reads the input text, resolved through the run's variables with
        /// ToStringValue. Its IsFile and Value also decide which variable name
        /// GetOutputVariableInfoList advertises.
        /// </summary>
        [XmlElement]
        public DataTarget Source { get; set; }

        /// <summary>
        /// Pattern to find, read according to SearchSyntax: literal text, wildcards, or a .NET
        /// regex. Every Type except Append and Prepend requires it. It may hold variable references
        /// when AllowSearchTextVariables is set.
        /// </summary>
        [XmlElement, DefaultValue("")]
        public SerializableString SearchText { get; set; }

        /// <summary>
        /// Text to insert or substitute; Delete and the DeleteEverything types ignore it. For regex
        /// Replace it becomes the Regex.Replace replacement string, so group references such as $1
        /// are expanded.
        /// </summary>
        [XmlElement, DefaultValue("")]
        public SerializableString NewText { get; set; }

        /// <summary>
        /// Holds the working value during a run: first the source, then the processed text. It is
        /// not serialized. The accessors lock on the current instance, so it must never be set to
        /// null; a lock on a null reference throws on the next get or set.
        /// </summary>
        [XmlIgnore]
        public DataTarget Output
        {
            get
            {
                lock (_output)
                {
                    return _output;
                }
            }
            set
            {
                lock (_output)
                {
                    _output = value;
                }
            }
        }
        /// <summary>
        /// Initialized here so the accessors' lock has an object even before the constructor
        /// assigns one.
        /// </summary>
        private DataTarget _output = new DataTarget();

        /// <summary>
        /// Prepend and Append ignore SearchText completely; the other six operations search the
        /// source.
        /// </summary>
        [XmlAttribute, DefaultValue(StringTransformType.Replace)]
        public StringTransformType Type { get; set; }

        /// <summary>
        /// Only RegularExpression goes through System.Text.RegularExpressions. Literal and
        /// Wildcards both use ProcessLiteralWildcards; Wildcards also hex-unescapes both texts and
        /// treats ^ $ ? * \ as special.
        /// </summary>
        [XmlAttribute, DefaultValue(StringTransformSearchSyntax.Wildcards)]
        public StringTransformSearchSyntax SearchSyntax { get; set; }

        /// <summary>
        /// 0 means no limit, and a positive n stops after n matches. OnValidate rejects negative
        /// values.
        /// </summary>
        [XmlAttribute, DefaultValue(0)]
        public int MaxOccurrences { get; set; }

        /// <summary>
        /// When true, SearchText goes through double variable substitution in
        /// SubstituteSearchNewText before matching. OnValidate also skips the regex check while
        /// unresolved names remain.
        /// </summary>
        [XmlAttribute, DefaultValue(true)]
        public bool AllowSearchTextVariables { get; set; }

        /// <summary>
        /// Same for NewText, except that here an empty substitution result is accepted.
        /// </summary>
        [XmlAttribute, DefaultValue(true)]
        public bool AllowNewTextVariables { get; set; }

        /// <summary>
        /// Name used for both the run variable and the response property; a blank name turns off
        /// both writes in SaveResultToOutput.
        /// </summary>
        [XmlElement, DefaultValue("EventData")]
        public SerializableString OutputVariableName { get; set; }

        /// <summary>
        /// Replace or Delete through Regex.Replace with Multiline, so ^ and $ match at line breaks.
        /// With MaxOccurrences 0 every match is replaced; otherwise the count caps replacements
        /// from the start of the string. A pattern that fails to compile (ArgumentException)
        /// returns the source unchanged instead of failing the run. Example: source "a1b22",
        /// pattern "\d+", newText "#", MaxOccurrences 1 gives "a#b22".
        /// </summary>
        protected string ProcessRegularExpression_ReplaceDelete(StringTransformAction actionCopy, string source, string searchText, string newText)
        {
            try
            {
                var regex = new Regex(searchText, RegexOptions.Multiline);
                if(actionCopy.MaxOccurrences == 0)
                {
                    return regex.Replace(source, newText);
                }
                return regex.Replace(source, newText, actionCopy.MaxOccurrences);
            }
            catch(ArgumentException)
            {
                return source;
            }
        }

        /// <summary>
        /// Keeps the part from the first regex match onward (DeleteEverythingBefore), or up to and
        /// including the first match (DeleteEverythingAfter). MaxOccurrences has no effect here. No
        /// match, or a pattern that fails to compile, returns the source unchanged. Example: source
        /// "id=7;name=x" with pattern ";" gives ";name=x" or "id=7;".
        /// </summary>
        protected string ProcessRegularExpression_DeleteEverythingBeforeAfter(StringTransformAction actionCopy, string source, string searchText)
        {
            // Guard that makes the method a no-op for any other operation.
            if(actionCopy.Type != StringTransformType.DeleteEverythingBefore && actionCopy.Type != StringTransformType.DeleteEverythingAfter)
            {
                return source;
            }

            Match found;
            try
            {
                found = Regex.Match(source, searchText, RegexOptions.Multiline);
            }
            catch(ArgumentException)
            {
                return source;
            }
            if(!found.Success)
            {
                return source;
            }
            if(Type == StringTransformType.DeleteEverythingBefore)
            {
                return source.Substring(found.Index);
            }
            if(Type == StringTransformType.DeleteEverythingAfter)
            {
                // Index + Length is the end of the match, so the matched text itself is kept.
                return source.Substring(0, found.Index + found.Length);
            }
            return source;
        }
        /// <summary>
        /// Inserts newText before or after each regex match through a MatchEvaluator.
        /// MaxOccurrences caps insertions as in the replace path. A pattern that fails to compile
        /// returns the source unchanged.
        /// </summary>
        protected string ProcessRegularExpression_InsertBeforeAfter(StringTransformAction actionCopy, string source, string searchText, string newText)
        {
            if(actionCopy.Type != StringTransformType.InsertBefore && actionCopy.Type != StringTransformType.InsertAfter)
            {
                return source;
            }

            try
            {
                // The insert text and direction are stored on RegexMatchEvaluator's static
                // members. They must be assigned before the Replace calls below, which invoke
                // RegexMatchEvaluator.Insert.
                RegexMatchEvaluator.InsertText = newText;
                RegexMatchEvaluator.Type = actionCopy.Type == StringTransformType.InsertBefore ? RegexMatchEvaluator.InsertType.InsertBefore : RegexMatchEvaluator.InsertType.InsertAfter;

                MatchEvaluator evaluator = new MatchEvaluator(RegexMatchEvaluator.Insert);
                var regex = new Regex(searchText, RegexOptions.Multiline);

                if(actionCopy.MaxOccurrences == 0)
                {
                    return regex.Replace(source, evaluator);
                }
                return regex.Replace(source, evaluator, actionCopy.MaxOccurrences);
            }
            catch(ArgumentException)
            {
                return source;
            }
        }

        /// <summary>
        /// Routes a regex operation by Type; Delete reuses the replace path with an empty
        /// replacement. Any Type outside these six cases yields an empty string, but Process only
        /// calls here for those six.
        /// </summary>
        private string ProcessRegularExpression(StringTransformAction actionCopy, string source, string searchText, string newText)
        {
            string result = string.Empty;

            switch(actionCopy.Type)
            {
                case StringTransformType.Replace:
                    result = this.ProcessRegularExpression_ReplaceDelete(actionCopy, source, searchText, newText);
                    break;
                case StringTransformType.Delete:
                    result = this.ProcessRegularExpression_ReplaceDelete(actionCopy, source, searchText, string.Empty);
                    break;
                case StringTransformType.InsertBefore:
                case StringTransformType.InsertAfter:
                    result = this.ProcessRegularExpression_InsertBeforeAfter(actionCopy, source, searchText, newText);
                    break;
                case StringTransformType.DeleteEverythingBefore:
                case StringTransformType.DeleteEverythingAfter:
                    result = this.ProcessRegularExpression_DeleteEverythingBeforeAfter(actionCopy, source, searchText);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Applies the configured operation and returns the new text. Any path it does not handle
        /// returns inputData unchanged. Prepend and Append need no search text and only
        /// hex-unescape newText.
        /// </summary>
        private string Process(StringTransformAction actionCopy, string inputData, string searchText, string newText, ActionContext actionContext)
        {
            switch(actionCopy.Type)
            {
                case StringTransformType.Prepend:
                    return newText.UnescapeHexCharacters() + inputData;
                case StringTransformType.Append:
                    return inputData + newText.UnescapeHexCharacters();
                case StringTransformType.Replace:
                case StringTransformType.InsertBefore:
                case StringTransformType.InsertAfter:
                case StringTransformType.Delete:
                case StringTransformType.DeleteEverythingBefore:
                case StringTransformType.DeleteEverythingAfter:
                    // An insert with empty newText would change nothing, so it falls through and
                    // the input is returned untouched. Other search operations go ahead even with
                    // empty newText, which turns Replace into deletion.
                    if(!string.IsNullOrEmpty(newText) || (actionCopy.Type != StringTransformType.InsertAfter && actionCopy.Type != StringTransformType.InsertBefore))
                    {
                        switch(actionCopy.SearchSyntax)
                        {
                            case StringTransformSearchSyntax.RegularExpression:
                                // Only newText is unescaped for regex syntax; the pattern goes to
                                // Regex as it is.
                                newText = newText.Unescape();
                                return this.ProcessRegularExpression(actionCopy, inputData, searchText, newText);
                            case StringTransformSearchSyntax.Wildcards:
                                // Wildcards decode hex escapes in both texts before matching.
                                // Literal, below, passes both through with no unescaping.
                                searchText = searchText.UnescapeHexCharacters();
                                newText = newText.UnescapeHexCharacters();
                                return this.ProcessLiteralWildcards(actionCopy, inputData, searchText, newText, actionContext);
                            case StringTransformSearchSyntax.Literal:
                                return this.ProcessLiteralWildcards(actionCopy, inputData, searchText, newText, actionContext);
                        }
                    }
                    break;
            }
            return inputData;
        }

        /// <summary>
        /// Tests a pattern by compiling it, but only when the syntax is regex and Type is a search
        /// operation. Any compile exception is rethrown as InvalidIntegrationActionException with
        /// the engine's message. Other syntaxes, and Append or Prepend, pass without a check.
        /// </summary>
        private void CheckRegularExpressionPatternIsValid(string regexPattern)
        {
            if(this.SearchSyntax == StringTransformSearchSyntax.RegularExpression)
            {
                switch(Type)
                {
                    case StringTransformType.Replace:
                    case StringTransformType.InsertBefore:
                    case StringTransformType.InsertAfter:
                    case StringTransformType.Delete:
                    case StringTransformType.DeleteEverythingBefore:
                    case StringTransformType.DeleteEverythingAfter:
                        try
                        {
                            new Regex(regexPattern);
                        }
                        catch(Exception ex)
                        {
                            throw new InvalidIntegrationActionException(Resources.Msg_StringTransformAction_RegularExpressionPatternInvalid,
                                                                        ex.Message);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Produces the search and new text for this run by substituting variables twice. Returns
        /// false if either still holds unresolved names, or if the search text becomes empty for a
        /// search operation. Both halves always run, so one call can log both warnings. An invalid
        /// regex after substitution does not show up in the return value:
        /// CheckRegularExpressionPatternIsValid throws instead.
        /// </summary>
        private bool SubstituteSearchNewText(ActionContext actionContext, StringTransformAction action, out string searchText, out string newText)
        {
            var success = true;

            // The out values start as the configured texts, so they pass through unchanged when
            // substitution is off or the text is empty.
            searchText = action.SearchText;
            newText = action.NewText;

            if(action.AllowSearchTextVariables && !string.IsNullOrEmpty(searchText))
            {
                searchText = actionContext.Variables.SubstituteTwice(searchText);
                if(!string.IsNullOrEmpty(searchText))
                {
                    if(DynamicConcurrentDictionary.HasUnresolvedVariables(searchText))
                    {
                        success = false;
                        WriteMessage(actionContext, ActionMessageLevel.Warning, Resources.Msg_StringTransformAction_SearchTextHasUnresolvedNames, searchText);
                    }
                    else
                    {
                        // The pattern is checked here after substitution, which covers the case
                        // OnValidate skips while variable references are still unresolved.
                        this.CheckRegularExpressionPatternIsValid(searchText);
                    }
                }
                else if(action.Type != StringTransformType.Append && action.Type != StringTransformType.Prepend)
                {
                    success = false;
                    WriteMessage(actionContext, ActionMessageLevel.Warning, Resources.Msg_StringTransformAction_SearchTextVariableIsEmpty, action.SearchText);
                }
            }

            if(action.AllowNewTextVariables && !string.IsNullOrEmpty(newText))
            {
                newText = actionContext.Variables.SubstituteTwice(newText);
                // An empty new text after substitution is accepted, so a variable that resolves to
                // nothing turns Replace into deletion.
                if(!string.IsNullOrEmpty(newText) && DynamicConcurrentDictionary.HasUnresolvedVariables(newText))
                {
                    success = false;
                    WriteMessage(actionContext, ActionMessageLevel.Warning, Resources.Msg_StringTransformAction_NewTextHasUnresolvedNames, newText);
                }
            }

            return success;
        }

        /// <summary>
        /// Logs the result, then writes it under the same name to both the run variables and the
        /// response properties. A blank name skips both writes but not the trace message.
        /// </summary>
        private void SaveResultToOutput(ref ActionContext actionContext, StringTransformAction action, string result)
        {
            WriteMessage(actionContext, ActionMessageLevel.Trace, "String Transform Result: %{0}% = {1}", action.OutputVariableName, result);
            if(!string.IsNullOrWhiteSpace(action.OutputVariableName))
            {
                actionContext.Variables[action.OutputVariableName] = result;
                actionContext.Response.Result.Properties[action.OutputVariableName] = result;
            }
        }

        /// <summary>
        /// Reads the source, substitutes variables, processes the text and publishes the result.
        /// Every path ends in base.OnRun. The empty-source path publishes an empty string, and the
        /// failed-substitution path publishes the untouched source.
        /// </summary>
        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {
            var action = actionProperties as StringTransformAction;

            // Cancellation is checked once, before any work; the source read below also receives
            // the cancel token.
            ThrowIfCanceled();

            string searchText = string.Empty;
            string newText = string.Empty;

            // A null value from the source is treated the same as an empty one.
            var source = (string)action.Source.ToStringValue(actionContext.Variables, this.CancelToken) ?? string.Empty;

            WriteMessage(actionContext, ActionMessageLevel.Trace, "String Transform Source {0}.", source);
            if(string.IsNullOrEmpty(source))
            {
                // Empty input short-circuits: the output is blanked and a warning is logged, and
                // no substitution or search runs.
                Output.Value = string.Empty;

                this.SaveResultToOutput(ref actionContext, action, String.Empty);
                WriteMessage(actionContext, ActionMessageLevel.Warning, Resources.Msg_StringTransformAction_SourceIsEmpty);

                return base.OnRun(actionContext, action);
            }
            // Output holds the original source before substitution, so the failure path below can
            // publish it unchanged.
            Output.Value = source;

            if(!this.SubstituteSearchNewText(actionContext, action, out searchText, out newText))
            {
                this.SaveResultToOutput(ref actionContext, action, Output.Value.ToString());

                return base.OnRun(actionContext, action);
            }

            WriteMessage(actionContext, ActionMessageLevel.Trace, "Search Text after substitute {0}",  searchText);
            WriteMessage(actionContext, ActionMessageLevel.Trace, "New Text after substitute {0}", newText);

            Output.Value = this.Process(action, source, searchText, newText, actionContext);
            // The processed text is read back through the output target with the run's variables,
            // and a null reading becomes an empty string.
            Output.Value = Output.ToStringValue(actionContext.Variables) ?? string.Empty;

            this.SaveResultToOutput(ref actionContext, action, Output.Value.ToString());
            WriteMessage(actionContext, ActionMessageLevel.Info, Resources.Msg_StringTransformAction_TransformedSucceeded, Output.Value.ToString());

            return base.OnRun(actionContext, actionProperties);
        }

        /// <summary>
        /// Design-time checks: the source target must be valid, every search operation needs a
        /// non-empty search text, the regex pattern must compile when it is already known, and
        /// MaxOccurrences must not be negative. The checks written in this method throw
        /// InvalidIntegrationActionException.
        /// </summary>
        protected override void OnValidate()
        {
            base.OnValidate();
            DataTarget.Validate(this.Source);

            if(this.Type != StringTransformType.Append && this.Type != StringTransformType.Prepend)
            {
                if(string.IsNullOrEmpty(this.SearchText))
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_StringTransformAction_SearchTextIsEmpty);
                }
                // When variables are allowed and the search text still holds unresolved names, the
                // final pattern is not known yet. SubstituteSearchNewText checks it after
                // substitution instead.
                if(!(this.AllowSearchTextVariables && DynamicConcurrentDictionary.HasUnresolvedVariables(this.SearchText)))
                {
                    this.CheckRegularExpressionPatternIsValid(this.SearchText);
                }
            }
            if(this.MaxOccurrences < 0)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_StringTransformAction_MaxOccurrenceIsInvalid);
            }
        }

        /// <summary>
        /// Lists the variables this action can set. These are the base list (always requested with
        /// unconditional false, whatever the argument), the output name when set, and either
        /// Response or EventData depending on the source.
        /// </summary>
        public override List<VariableInfo> GetOutputVariableInfoList(bool unconditional)
        {
            List<VariableInfo> variableNames = base.GetOutputVariableInfoList(unconditional: false);

            if(!string.IsNullOrWhiteSpace(OutputVariableName))
            {
                variableNames.Add(new VariableInfo(OutputVariableName.ToString(), typeof(string), null));
            }
            try
            {
                // A non-file source whose value is exactly the tagged Response variable reference
                // advertises Response; any other source advertises EventData.
                if(!Source.IsFile && Source.Value == VariableNames.GetVariableWithTags("Response", true))
                {
                    variableNames.Add(new VariableInfo("Response", typeof(string), null));
                }
                else
                {
                    variableNames.Add(new VariableInfo("EventData", typeof(string), null));
                }
            }
            catch
            {
                // If inspecting the source throws, for example when Source is null, both names are
                // listed.
                variableNames.Add(new VariableInfo("Response", typeof(string), null));
                variableNames.Add(new VariableInfo("EventData", typeof(string), null));
            }
            return variableNames;
        }

        /// <summary>
        /// Matcher for literal and wildcard syntax. It walks the source one step at a time, with a
        /// CRLF pair counting as a single line-end step, and starts a new candidate token at every
        /// position. Each token carries its own remaining search text. Text before the earliest
        /// live candidate is copied to result as soon as no candidate can still claim it. On a
        /// match all candidates are dropped, so matches never overlap. Example: Literal, source
        /// "a-b-c", search "-", Replace "+" gives "a+b+c".
        /// </summary>
        public string ProcessLiteralWildcards(StringTransformAction actionCopy, string source, string searchText, string newText, ActionContext actionContext)
        {
            // Index of the next source character to read.
            Int32 sourceIndex = 0;
            // How far source text may be flushed into result during this pass; live tokens lower
            // it to their start.
            Int32 resultLength = 0;

            // How much of the source has already been copied or consumed into result; everything
            // before it is final.
            Int32 minStartIndex = 0;
            // 0 becomes -1 here. Each match decrements it further below zero, so it never reaches
            // the stop test.
            Int32 maxOccurrences = actionCopy.MaxOccurrences == 0 ? -1 : actionCopy.MaxOccurrences;
            // True at the start of the string and after each CRLF, so ^ can match there.
            bool lineStart = true;
            bool endOfString = false;
            bool wasLineEnd = false;
            StringBuilder result = new StringBuilder();
            LinkedList<StringTransformToken> matchTokens = new LinkedList<StringTransformToken>();

            // A lone ^ would match at every line start without consuming anything, so the source
            // is returned unchanged.
            if((searchText.Length == 1) && (string.Equals(searchText, "^")))
            {
                return source;
            }
            do
            {
                Char currentCharacter = '\0';

                // A fresh candidate starting at the current position is added on every pass, so a
                // match may begin at any index, including the end of the string.
                matchTokens.AddLast(new StringTransformToken(searchText, sourceIndex));
                if(!endOfString)
                {
                    wasLineEnd = false;
                    if(sourceIndex >= source.Length)
                    {
                        endOfString = true;
                    }
                    else
                    {
                        // Only CR followed by LF is a line end, and both are consumed together. A
                        // lone LF, or a CR followed by anything other than LF, is an ordinary
                        // character. The exception is a CR as the final character, which just ends
                        // the string.
                        currentCharacter = source[sourceIndex++];
                        if(currentCharacter == '\r')
                        {
                            if(sourceIndex == source.Length)
                            {
                                endOfString = true;
                            }
                            else if(source[sourceIndex] == '\n')
                            {
                                wasLineEnd = true;
                                sourceIndex++;
                                if(sourceIndex == source.Length)
                                {
                                    endOfString = true;
                                }
                            }
                        }
                    }
                }

                // Assume everything read so far can be flushed; the token loop lowers this value.
                resultLength = sourceIndex;
                LinkedListNode<StringTransformToken> token;
                for(token = matchTokens.First; token != null;)
                {
                    StringTransformToken currToken = token.Value;
                    StringTransformToken cloneToken = null;
                    MatchState matchState = MatchState.Failed;

                    LinkedListNode<StringTransformToken> nextToken = token.Next; //保存下一個節點 因為後面會remove
                    // Ordinary characters go to MatchCharacter. A CRLF or the end of the string
                    // goes to MatchLineEnd, which handles $ and literal CRLF in the search text.
                    if(wasLineEnd == false && endOfString == false)
                    {
                        currToken.EndIndex = sourceIndex;
                        matchState = MatchCharacter(currToken, ref cloneToken, actionCopy.SearchSyntax, currentCharacter, lineStart, actionContext);
                        // The flag is cleared after the first token tested in a pass, so only that
                        // token sees the line-start state for this character.
                        lineStart = false;
                    }
                    else
                    {
                        matchState = MatchLineEnd(currToken, actionCopy, lineStart, endOfString, sourceIndex, actionContext);
                    }
                    if(matchState == MatchState.Failed)
                    {
                        matchTokens.Remove(token);
                    }
                    else if(matchState == MatchState.Active)
                    {
                        // A live candidate pins its start: nothing from its StartIndex onward may
                        // be flushed yet, because it may still become part of a match.
                        if(resultLength > currToken.StartIndex)
                        {
                            resultLength = currToken.StartIndex;
                        }
                        // A clone comes from a * that can either stop here or keep absorbing
                        // characters. It is inserted before the original unless an equal token (by
                        // StringTransformToken.Equals) already sits earlier in the list, which
                        // keeps duplicates out of the candidate list.
                        if(cloneToken != null)
                        {
                            Boolean alreadyExists = false;
                            foreach(var element in matchTokens)
                            {
                                if(element.Equals(cloneToken))
                                {
                                    alreadyExists = true;
                                    break;
                                }
                                if(element.Equals(currToken))
                                {
                                    break;
                                }
                            }
                            if(!alreadyExists)
                            {
                                matchTokens.AddBefore(token, cloneToken);
                            }
                        }
                    }
                    else if(matchState == MatchState.Succeeded)
                    {
                        // On success the occurrence is counted, all other candidates are dropped,
                        // and this pass ends, so the next search starts after this match.
                        maxOccurrences--;
                        resultLength = currToken.StartIndex;
                        matchTokens.Clear();

                        nextToken = null;
                        // Flush the unmatched text between the previous output point and the start
                        // of the match.
                        if(resultLength > minStartIndex)
                        {
                            result.Append(source, minStartIndex, resultLength - minStartIndex);
                            minStartIndex = resultLength;
                        }
                        // Transform appends the edit and moves minStartIndex past the match. A
                        // true result means a DeleteEverything operation has produced the whole
                        // result.
                        if(Transform(currToken, ref minStartIndex, sourceIndex, actionCopy, source, ref result, searchText, newText, (wasLineEnd || endOfString)))
                        {
                            return result.ToString();
                        }
                        // The occurrence limit is reached: copy the rest of the source verbatim
                        // and stop.
                        if(maxOccurrences == 0)
                        {
                            if(minStartIndex < source.Length)
                            {
                                result.Append(source, minStartIndex, source.Length - minStartIndex);
                            }
                            return result.ToString();
                        }
                    }

                    token = nextToken; //去換節點來處理
                }

                // After the pass, flush the text that no live candidate can still claim.
                if(resultLength > minStartIndex)
                {
                    result.Append(source, minStartIndex, resultLength - minStartIndex);
                    minStartIndex = resultLength;
                }

                // The next pass starts a new line, so ^ may match its first character.
                if(wasLineEnd)
                {
                    lineStart = true;
                }
                // The loop ends after the pass that reached the end of the string. That pass
                // always goes through MatchLineEnd, so $ and a trailing * can match at the end.
                wasLineEnd |= endOfString;
            }
            while(!endOfString || !wasLineEnd);

            // Copy whatever source text follows the last flush or match.
            if(minStartIndex < source.Length)
            {
                result.Append(source, minStartIndex, source.Length - minStartIndex);
            }
            return result.ToString();
        }

        /// <summary>
        /// Matches the character wildcards.
        /// Special characters: 
        /// ^ - beginning-of-string or beginning-of-line
        /// $ - end-of-string or end-of-line
        /// ? - anything other than end-of-line
        /// * - any string that doesn't cross over the current line
        /// \ - the next character is taken literally
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="clonedToken">The cloned token.</param>
        /// <param name="searchSyntax">The search syntax.</param>
        /// <param name="target">The target.</param>
        /// <param name="bLineStart">if set to <c>true</c> [line start].</param>
        /// <param name="actionContext">The action context.</param>
        /// <returns></returns>
        private MatchState MatchCharacter(StringTransformToken token, ref StringTransformToken clonedToken, StringTransformSearchSyntax searchSyntax, Char target, Boolean bLineStart, ActionContext actionContext)
        {
            // Literal syntax compares only the next remaining search character with target and
            // consumes it on a hit; success comes when the whole search text is used up. Wildcards
            // are delegated. Process never routes regex syntax here, so that case throws.
            switch(searchSyntax)
            {
                case StringTransformSearchSyntax.Literal:
                    if(token.SearchText[0] == target)
                    {
                        token.SearchText.Remove(0, 1);

                        if(token.SearchText.Length == 0)
                        {
                            return MatchState.Succeeded;
                        }
                        return MatchState.Active;
                    }
                    return MatchState.Failed;
                case StringTransformSearchSyntax.Wildcards:
                    return MatchCharacterWildcards(token, ref clonedToken, target, bLineStart, actionContext);
                case StringTransformSearchSyntax.RegularExpression:
                    throw new InvalidIntegrationActionException("Regular expression match should not go here!");
                default:
                    return MatchState.Failed;
            }
        }

        /// <summary>
        /// For Literal syntax, a line end matches only if the remaining search text starts with CR
        /// LF.
        /// </summary>
        private MatchState MatchLineEnd(StringTransformToken token, StringTransformAction actionCopy, Boolean bLineStart, Boolean bEnd, Int32 sourceIndex, ActionContext actionContext)
        {
            switch(actionCopy.SearchSyntax)
            {
                case StringTransformSearchSyntax.Literal:
                    if(token.SearchText.Length >= 2 && token.SearchText[0] == '\r' && token.SearchText[1] == '\n')
                    {
                        token.SearchText.Remove(0, 2);

                        // For Replace, the token end moves past the line break so the break is
                        // replaced together with the match. For other types EndIndex stays before
                        // it, and Transform re-appends the break after the matched text.
                        if(actionCopy.Type == StringTransformType.Replace)
                        {
                            token.EndIndex = sourceIndex;
                        }
                        if(token.SearchText.Length == 0)
                        {
                            return MatchState.Succeeded;
                        }
                        return MatchState.Active;
                    }
                    return MatchState.Failed;
                case StringTransformSearchSyntax.Wildcards:
                    return MatchLineEndWildcards(token, bLineStart, bEnd, sourceIndex);
                case StringTransformSearchSyntax.RegularExpression:
                    throw new InvalidIntegrationActionException("Regular expression match should not go here!");
                default:
                    return MatchState.Failed;
            }
        }

        /// <summary>
        /// Matches the character wildcards.
        /// Special characters: 
        /// ^ - beginning-of-string or beginning-of-line
        /// $ - end-of-string or end-of-line
        /// ? - anything other than end-of-line
        /// * - any string that doesn't cross over the current line
        /// \ - the next character is taken literally
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="cloneToken">The clone token.</param>
        /// <param name="target">The target.</param>
        /// <param name="bLineStart">if set to <c>true</c> [line start].</param>
        /// <param name="actionContext">The action context.</param>
        /// <returns></returns>
        private MatchState MatchCharacterWildcards(StringTransformToken token, ref StringTransformToken cloneToken, Char target, Boolean bLineStart, ActionContext actionContext)
        {
            MatchState matchState = MatchState.Active;

            // A leading ^ is consumed only at a line start; anywhere else the token fails.
            if(token.SearchText[0] == '^')
            {
                if(!bLineStart)
                {
                    return MatchState.Failed;
                }
                token.SearchText.Remove(0, 1);
            }

            // A search text that held only ^ leaves nothing to compare with a character.
            if(token.SearchText.Length <= 0)
            {
                WriteMessage(actionContext, ActionMessageLevel.Info, "Search Text length is 0");
                return MatchState.Failed;
            }

            switch(token.SearchText[0])
            {
                // $ matches only at a line end, never against a character.
                case '$':
                    return MatchState.Failed;
                // ? takes any one character; line ends never reach this method.
                case '?':
                    token.SearchText.Remove(0, 1);
                    break;
                // * absorbs characters. A trailing * takes the current character and completes the
                // match, so "a*" matches "a" plus one more character.
                case '*':
                    if(token.SearchText.Length != 1)
                    {
                        Char nextCharacter = token.SearchText[1];
                        // Before $ or ?, the star branches: the clone keeps the star and the
                        // original drops it. Both treat the current character as taken by the
                        // star.
                        if(nextCharacter == '$' || nextCharacter == '?')
                        {
                            cloneToken = new StringTransformToken(token);
                            token.SearchText.Remove(0, 1);
                        }
                        else
                        {
                            // Otherwise look past the star, and past a backslash escape, at the
                            // next literal. If it equals target, the original moves past both the
                            // star and the literal while the clone keeps waiting on the star. If
                            // not, the token stays as it is and absorbs target. Example: "a*c" on
                            // "abcbc" succeeds at the first c, matching "abc".
                            var newSearchString = new StringBuilder(token.SearchText.ToString());
                            newSearchString.Remove(0, 1);
                            if(nextCharacter == '\\')
                            {
                                newSearchString.Remove(0, 1);
                            }
                            if(newSearchString[0] == target)
                            {
                                cloneToken = new StringTransformToken(token);
                                newSearchString.Remove(0, 1);
                                token.SearchText.Clear();
                                token.SearchText = newSearchString;
                            }
                        }
                    }
                    else
                    {
                        token.SearchText.Remove(0, 1);
                    }
                    break;
                // The backslash makes the next search character literal, so "\*" matches only an
                // asterisk.
                case '\\':
                    token.SearchText.Remove(0, 1);
                    if(token.SearchText[0] == target)
                    {
                        token.SearchText.Remove(0, 1);
                    }
                    else
                    {
                        matchState = MatchState.Failed;
                    }
                    break;
                default:
                    if(token.SearchText[0] == target)
                    {
                        token.SearchText.Remove(0, 1);
                    }
                    else
                    {
                        matchState = MatchState.Failed;
                    }
                    break;
            }
            // Success needs both an empty search text and a character that matched.
            if(token.SearchText.Length == 0 && matchState == MatchState.Active)
            {
                return MatchState.Succeeded;
            }
            return matchState;
        }

        /// <summary>
        /// Matches the character wildcards.
        /// Special characters: 
        /// ^ - beginning-of-string or beginning-of-line
        /// $ - end-of-string or end-of-line
        /// ? - anything other than end-of-line
        /// * - any string that doesn't cross over the current line
        /// \ - the next character is taken literally
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="bLineStart">if set to <c>true</c> [line start].</param>
        /// <param name="bEnd">if set to <c>true</c> [end of string].</param>
        /// <param name="sourceIndex">The sourceIndex.</param>
        /// <returns></returns>
        private MatchState MatchLineEndWildcards(StringTransformToken token, Boolean bLineStart, Boolean bEnd, Int32 sourceIndex)
        {
            // Handles a CRLF or the end of the string. ^ needs the line-start flag and $ is
            // consumed. A run of stars ends here if it is followed by $, a CRLF or nothing, and a
            // literal CRLF in the search text is consumed. Anything else fails.
            MatchState matchState = MatchState.Active;

            if(token.SearchText[0] == '^') // Handle carets.
            {
                if(bLineStart)
                {
                    token.SearchText.Remove(0, 1);
                }
                else
                {
                    return MatchState.Failed;
                }
            }

            if(token.SearchText[0] == '$')
            {
                token.SearchText.Remove(0, 1);
            }
            else if(token.SearchText[0] == '*')
            {
                // All leading stars are dropped at once, so a star can match no further characters
                // at a line end. Example: "**$" becomes empty and succeeds.
                var asterisksSearchText = new StringBuilder(token.SearchText.ToString());
                while(asterisksSearchText.Length > 0 && asterisksSearchText[0] == '*')
                {
                    asterisksSearchText.Remove(0, 1);
                }
                if(asterisksSearchText.Length > 0)
                {
                    if(asterisksSearchText[0] == '$')
                    {
                        asterisksSearchText.Remove(0, 1);
                        token.SearchText = asterisksSearchText;
                    }
                    else if((asterisksSearchText.Length >= 2) && asterisksSearchText[0] == '\r' && asterisksSearchText[1] == '\n')
                    {
                        asterisksSearchText.Remove(0, 2);
                        token.SearchText = asterisksSearchText;
                    }
                    else
                    {
                        matchState = MatchState.Failed; // target string done but don't yet have end-of-string or end-of-line match
                    }
                }
                else
                {
                    token.SearchText = asterisksSearchText;
                }
            }
            else if((token.SearchText.Length >= 2) && token.SearchText[0] == '\r' && token.SearchText[1] == '\n')
            {
                token.SearchText.Remove(0, 2);
            }
            else
            {
                matchState = MatchState.Failed;
            }
            if(token.SearchText.Length == 0 && matchState == MatchState.Active)
            {
                return MatchState.Succeeded;
            }
            return matchState;
        }

        /// <summary>
        /// Writes the edit for one match into result and moves start (the caller's minStartIndex)
        /// past what was consumed. On entry start equals token.StartIndex, because the caller has
        /// flushed up to it. So EndIndex - StartIndex characters from start are exactly the matched
        /// text. Source between EndIndex and sourceIndex, such as a line break read after the match
        /// ended, is copied after the edit. Returns true only for the two DeleteEverything types.
        /// </summary>
        private Boolean Transform(StringTransformToken token, ref Int32 start, Int32 sourceIndex, StringTransformAction actionCopy, String source, ref StringBuilder result, String searchText, String newText, Boolean bLineEnd)
        {
            switch(actionCopy.Type)
            {
                case StringTransformType.Replace:
                    // The replacement stands in for the match; the gap copy below keeps a trailing
                    // line break that a $ consumed.
                    result.Append(newText);
                    if(token.EndIndex < sourceIndex)
                    {
                        result.Append(source, token.EndIndex, sourceIndex - token.EndIndex);
                    }
                    start = sourceIndex;
                    return false;
                case StringTransformType.InsertAfter:
                    result.Append(source, start, (token.EndIndex - token.StartIndex));
                    result.Append(newText);
                    if(token.EndIndex < sourceIndex)
                    {
                        result.Append(source, token.EndIndex, sourceIndex - token.EndIndex);
                    }
                    start = sourceIndex;
                    return false;
                case StringTransformType.InsertBefore:
                    result.Append(newText);
                    result.Append(source, start, (token.EndIndex - token.StartIndex));
                    if(token.EndIndex < sourceIndex)
                    {
                        result.Append(source, token.EndIndex, sourceIndex - token.EndIndex);
                    }
                    start = sourceIndex;
                    return false;
                case StringTransformType.Delete:
                    // Skipping the matched text is the whole edit. Unlike the other types, any gap
                    // up to sourceIndex is dropped as well.
                    start = sourceIndex;
                    return false;
                case StringTransformType.DeleteEverythingAfter:
                    // Result already holds all the text before the match, so appending the match
                    // completes it.
                    result.Append(source, start, (token.EndIndex - token.StartIndex));
                    return true;
                case StringTransformType.DeleteEverythingBefore:
                    // Everything emitted so far is discarded, and the source from the match start
                    // to the end is kept. Example: "key=1;x" with search ";" gives ";x".
                    result.Clear();
                    result.Append(source, start, source.Length - token.StartIndex);
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Defaults that match the DefaultValue attributes on the properties, so XML serialization
        /// omits values left unchanged. It also blanks Description and takes the default Name from
        /// resources.
        /// </summary>
        public void InitializeProperties_StringTransformAction()
        {
            Source = new DataTarget();
            Description = String.Empty;
            SearchText = String.Empty;
            NewText = String.Empty;
            Type = StringTransformType.Replace;
            SearchSyntax = StringTransformSearchSyntax.Wildcards;
            MaxOccurrences = 0;
            Name = Resources.DefaultValue_SearchAndReplaceAction_Name;
            AllowSearchTextVariables = true;
            AllowNewTextVariables = true;
            OutputVariableName = "EventData";
        }

        /// <summary>
        /// Active means a candidate still has search text left, Failed means it is dropped, and
        /// Succeeded means its search text is fully consumed.
        /// </summary>
        public enum MatchState { Active, Failed, Succeeded }

        /// <summary>
        /// Follows XmlSerializer's ShouldSerialize convention: the SearchText element is written
        /// only when it is non-empty.
        /// </summary>
        public bool ShouldSerializeSearchText()
        {
            return !String.IsNullOrEmpty(SearchText);
        }

        /// <summary>
        /// Same convention for NewText.
        /// </summary>
        public bool ShouldSerializeNewText()
        {
            return !String.IsNullOrEmpty(NewText);
        }
    }
}

// Stand-in for the criteria-language parser of the DevExpress data library: reads the subset that the
// integration designer writes and the conditions use:
//   [name] [%name%]   'text' ('' inside for a quote)   12  -3  1.5   ?
//   = <> > >= < <=    And  Or  Not  ( )    Contains(a, b)  StartsWith(a, b)  EndsWith(a, b)
// Keywords and function names are case-insensitive. Integers become Int32 (Int64 or Decimal when larger),
// numbers with a point become Decimal, '?' becomes a null value.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DevExpress.Data.Filtering
{
    /// <summary>
    /// Reads only the subset listed above. The DevExpress criteria language also has operators such
    /// as Between, In, Is Null and arithmetic; here a word like Between stops at "unknown word" and
    /// a sign like + stops at "unexpected", both as a FormatException.
    /// </summary>
    internal class CriteriaParser
    {
        private readonly string _text;
        private int _pos;

        public CriteriaParser(string text)
        {
            _text = text ?? string.Empty;
        }

        public CriteriaOperator Parse()
        {
            SkipSpaces();
            if (_pos >= _text.Length)
            {
                return null;
            }
            CriteriaOperator result = ParseOr();
            SkipSpaces();
            if (_pos < _text.Length)
            {
                throw Error("unexpected '" + _text[_pos] + "'");
            }
            return result;
        }

        private CriteriaOperator ParseOr()
        {
            return ParseGroup(GroupOperatorType.Or, "Or", ParseAnd);
        }

        private CriteriaOperator ParseAnd()
        {
            return ParseGroup(GroupOperatorType.And, "And", ParseNot);
        }

        private CriteriaOperator ParseGroup(GroupOperatorType type, string keyword, Func<CriteriaOperator> parseOperand)
        {
            CriteriaOperator first = parseOperand();
            List<CriteriaOperator> operands = null;
            while (TryKeyword(keyword))
            {
                if (operands == null)
                {
                    operands = new List<CriteriaOperator> { first };
                }
                operands.Add(parseOperand());
            }
            return operands == null ? first : new GroupOperator(type, operands);
        }

        private CriteriaOperator ParseNot()
        {
            if (TryKeyword("Not"))
            {
                return new UnaryOperator(UnaryOperatorType.Not, ParseNot());
            }
            return ParseComparison();
        }

        private CriteriaOperator ParseComparison()
        {
            CriteriaOperator left = ParsePrimary();
            SkipSpaces();
            BinaryOperatorType type;
            if (TrySymbol("<>")) type = BinaryOperatorType.NotEqual;
            else if (TrySymbol(">=")) type = BinaryOperatorType.GreaterOrEqual;
            else if (TrySymbol("<=")) type = BinaryOperatorType.LessOrEqual;
            else if (TrySymbol("=")) type = BinaryOperatorType.Equal;
            else if (TrySymbol(">")) type = BinaryOperatorType.Greater;
            else if (TrySymbol("<")) type = BinaryOperatorType.Less;
            else return left;
            return new BinaryOperator(left, ParsePrimary(), type);
        }

        private CriteriaOperator ParsePrimary()
        {
            SkipSpaces();
            if (_pos >= _text.Length)
            {
                throw Error("unexpected end of the expression");
            }
            char c = _text[_pos];
            if (c == '(')
            {
                _pos++;
                CriteriaOperator inner = ParseOr();
                Expect(')');
                return inner;
            }
            if (c == '[')
            {
                int end = _text.IndexOf(']', _pos + 1);
                if (end < 0)
                {
                    throw Error("missing ']'");
                }
                string name = _text.Substring(_pos + 1, end - _pos - 1);
                _pos = end + 1;
                return new OperandProperty(name);
            }
            if (c == '\'')
            {
                return new OperandValue(ReadString());
            }
            if (c == '?')
            {
                _pos++;
                return new OperandValue(null);
            }
            if (char.IsDigit(c) || ((c == '-' || c == '.') && _pos + 1 < _text.Length && (char.IsDigit(_text[_pos + 1]) || _text[_pos + 1] == '.')))
            {
                return new OperandValue(ReadNumber());
            }
            if (char.IsLetter(c))
            {
                int start = _pos;
                while (_pos < _text.Length && char.IsLetterOrDigit(_text[_pos])) _pos++;
                string name = _text.Substring(start, _pos - start);
                FunctionOperatorType function;
                if (!Enum.TryParse(name, true, out function) || !Enum.IsDefined(typeof(FunctionOperatorType), function))
                {
                    _pos = start;
                    throw Error("unknown word '" + name + "'");
                }
                Expect('(');
                var operands = new List<CriteriaOperator> { ParseOr() };
                while (TrySymbol(","))
                {
                    operands.Add(ParseOr());
                }
                Expect(')');
                if (operands.Count != 2)
                {
                    throw Error(name + " takes two arguments");
                }
                return new FunctionOperator(function, operands);
            }
            throw Error("unexpected '" + c + "'");
        }

        private string ReadString()
        {
            var sb = new System.Text.StringBuilder();
            _pos++;
            while (true)
            {
                if (_pos >= _text.Length)
                {
                    throw Error("missing closing quote");
                }
                char c = _text[_pos++];
                if (c == '\'')
                {
                    if (_pos < _text.Length && _text[_pos] == '\'')
                    {
                        _pos++;
                    }
                    else
                    {
                        return sb.ToString();
                    }
                }
                sb.Append(c);
            }
        }

        private object ReadNumber()
        {
            int start = _pos;
            if (_text[_pos] == '-') _pos++;
            while (_pos < _text.Length && (char.IsDigit(_text[_pos]) || _text[_pos] == '.')) _pos++;
            string number = _text.Substring(start, _pos - start);
            int i;
            long l;
            decimal d;
            if (number.IndexOf('.') < 0 && int.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out i)) return i;
            if (number.IndexOf('.') < 0 && long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
            if (decimal.TryParse(number, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out d)) return d;
            _pos = start;
            throw Error("invalid number '" + number + "'");
        }

        private bool TryKeyword(string keyword)
        {
            SkipSpaces();
            int end = _pos + keyword.Length;
            if (end <= _text.Length
                && string.Compare(_text, _pos, keyword, 0, keyword.Length, StringComparison.OrdinalIgnoreCase) == 0
                && (end == _text.Length || !char.IsLetterOrDigit(_text[end])))
            {
                _pos = end;
                return true;
            }
            return false;
        }

        private bool TrySymbol(string symbol)
        {
            SkipSpaces();
            if (string.CompareOrdinal(_text, _pos, symbol, 0, symbol.Length) == 0)
            {
                _pos += symbol.Length;
                return true;
            }
            return false;
        }

        private void Expect(char c)
        {
            if (!TrySymbol(c.ToString()))
            {
                throw Error("'" + c + "' expected");
            }
        }

        private void SkipSpaces()
        {
            while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos])) _pos++;
        }

        private FormatException Error(string what)
        {
            return new FormatException(string.Format(CultureInfo.InvariantCulture, "Syntax error at position {0} of \"{1}\": {2}.", _pos + 1, _text, what));
        }
    }
}

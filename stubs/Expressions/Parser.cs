// Stand-in for the parser of the platform formula engine (Kingdee.BOS.KDSReportEntity.Expressions):
// turns formula text into expression nodes and the parse tree at once.
using System;
using System.Collections.Generic;
using System.Text;
using Kingdee.BOS.KDSReportCommon.Exceptions;

namespace Kingdee.BOS.KDSReportEntity.Expressions
{
    /// <summary>
    /// A recursive descent parser. Precedence, low to high: comparisons, + -, * /, unary minus.
    /// </summary>
    internal class ExpressionParser
    {
        private enum TokenKind
        {
            Number, String, Name, Symbol, End
        }

        private class Token
        {
            public TokenKind Kind;
            public string Text;
            public string Value;
            public int Start;

            public int End { get { return Start + Text.Length; } }
        }

        /// <summary>
        /// A parsed piece: its node, its tree and its span in the text.
        /// </summary>
        private class Part
        {
            public BaseExpression Expression;
            public ExpressionTree Tree;
            public int Start;
            public int End;
        }

        private static readonly string[] Comparisons = { "=", "==", "<>", "!=", ">", ">=", "<", "<=" };

        private readonly string _text;
        private readonly List<Token> _tokens = new List<Token>();
        private int _index;
        private readonly List<string> _references = new List<string>();

        public ExpressionParser(string text)
        {
            _text = text ?? "";
            Functions = new List<FunctionExpression>();
        }

        public List<FunctionExpression> Functions { get; private set; }

        public List<string> References { get { return _references; } }

        public BaseExpression Parse(out ExpressionTree tree)
        {
            Tokenize();
            if (Peek.Kind == TokenKind.End)
            {
                throw new ParseException("The formula is empty");
            }
            Part part = ParseComparison();
            if (Peek.Kind != TokenKind.End)
            {
                throw Unexpected(Peek);
            }
            tree = part.Tree;
            return part.Expression;
        }

        private Token Peek { get { return _tokens[_index]; } }

        private Token PeekAt(int offset)
        {
            return _tokens[Math.Min(_index + offset, _tokens.Count - 1)];
        }

        private Token Next()
        {
            Token token = _tokens[_index];
            if (token.Kind != TokenKind.End)
            {
                _index++;
            }
            return token;
        }

        private bool IsSymbol(Token token, string symbol)
        {
            return token.Kind == TokenKind.Symbol && token.Text == symbol;
        }

        private Token Expect(string symbol)
        {
            if (!IsSymbol(Peek, symbol))
            {
                throw Unexpected(Peek);
            }
            return Next();
        }

        private static ParseException Unexpected(Token token)
        {
            return token.Kind == TokenKind.End
                ? new ParseException("Unexpected end of formula")
                : new ParseException(string.Format("Unexpected '{0}' at position {1}", token.Text, token.Start + 1));
        }

        private Part ParseComparison()
        {
            Part left = ParseAdditive();
            while (Peek.Kind == TokenKind.Symbol && Array.IndexOf(Comparisons, Peek.Text) >= 0)
            {
                Token op = Next();
                left = Binary(op, left, ParseAdditive(), ComparisonType(op.Text));
            }
            return left;
        }

        private Part ParseAdditive()
        {
            Part left = ParseTerm();
            while (IsSymbol(Peek, "+") || IsSymbol(Peek, "-"))
            {
                Token op = Next();
                left = Binary(op, left, ParseTerm(), ExpressionTreeNodeType.Arithmetic);
            }
            return left;
        }

        private Part ParseTerm()
        {
            Part left = ParseUnary();
            while (IsSymbol(Peek, "*") || IsSymbol(Peek, "/"))
            {
                Token op = Next();
                left = Binary(op, left, ParseUnary(), ExpressionTreeNodeType.Arithmetic);
            }
            return left;
        }

        private Part ParseUnary()
        {
            if (IsSymbol(Peek, "+"))
            {
                Next();
                return ParseUnary();
            }
            if (!IsSymbol(Peek, "-"))
            {
                return ParsePrimary();
            }
            Token minus = Next();
            if (Peek.Kind == TokenKind.Number)
            {
                // A minus before a number is part of the literal, so -1 is a value of its own.
                Token number = Next();
                return Value("-" + number.Text, "-" + number.Text, ValueExpressionType.Number, minus.Start, number.End);
            }
            Part operand = ParseUnary();
            ExpressionTree tree = new ExpressionTree { Type = ExpressionTreeNodeType.Negate, Text = minus.Text, StartPosition = minus.Start };
            tree.Children.Add(operand.Tree);
            return new Part
            {
                Expression = new NegateExpression { Operand = operand.Expression },
                Tree = tree,
                Start = minus.Start,
                End = operand.End
            };
        }

        private Part ParsePrimary()
        {
            Token token = Next();
            switch (token.Kind)
            {
                case TokenKind.Number:
                    return Value(token.Text, token.Text, ValueExpressionType.Number, token.Start, token.End);
                case TokenKind.String:
                    return Value(token.Value, token.Text, ValueExpressionType.String, token.Start, token.End);
                case TokenKind.Name:
                    return ParseName(token);
            }
            if (IsSymbol(token, "("))
            {
                Part inner = ParseComparison();
                Token close = Expect(")");
                inner.Start = token.Start;
                inner.End = close.End;
                return inner;
            }
            throw Unexpected(token);
        }

        private Part ParseName(Token name)
        {
            if (IsSymbol(Peek, "("))
            {
                return ParseCall(name);
            }
            if (string.Equals(name.Text, "TRUE", StringComparison.OrdinalIgnoreCase) || string.Equals(name.Text, "FALSE", StringComparison.OrdinalIgnoreCase))
            {
                return Value(name.Text.ToUpperInvariant(), name.Text, ValueExpressionType.Boolean, name.Start, name.End);
            }
            int row, column;
            if (!CellReference.TryParse(name.Text, out row, out column))
            {
                throw new ParseException(string.Format("Unknown name '{0}' at position {1}", name.Text, name.Start + 1));
            }
            if (IsSymbol(Peek, ":") && PeekAt(1).Kind == TokenKind.Name && CellReference.TryParse(PeekAt(1).Text, out row, out column))
            {
                Next();
                Token last = Next();
                string rangeName = name.Text + ":" + last.Text;
                string rangeText = _text.Substring(name.Start, last.End - name.Start);
                foreach (ReferenceExpression cell in ReferenceRangeExpression.EnumerateRange(rangeName))
                {
                    AddReference(cell.Name);
                }
                ExpressionTree tree = new ExpressionTree { Type = ExpressionTreeNodeType.RangeReference, Text = rangeText, StartPosition = name.Start };
                tree.Children.Add(new ExpressionTree { Type = ExpressionTreeNodeType.Value, Text = rangeText, StartPosition = name.Start });
                return new Part
                {
                    Expression = new ReferenceRangeExpression { Name = rangeName },
                    Tree = tree,
                    Start = name.Start,
                    End = last.End
                };
            }
            AddReference(CellReference.GetName(row, column));
            return new Part
            {
                Expression = new ReferenceExpression { Name = name.Text },
                Tree = new ExpressionTree { Type = ExpressionTreeNodeType.SingleReference, Text = name.Text, StartPosition = name.Start },
                Start = name.Start,
                End = name.End
            };
        }

        private Part ParseCall(Token name)
        {
            Next();
            FunctionExpression func = new FunctionExpression { Name = name.Text, Expressions = new List<BaseExpression>() };
            Functions.Add(func);
            ExpressionTree tree = new ExpressionTree { Type = ExpressionTreeNodeType.Function, StartPosition = name.Start };
            List<string> paramerValues = new List<string>();
            if (!IsSymbol(Peek, ")"))
            {
                while (true)
                {
                    Part arg;
                    if (IsSymbol(Peek, ",") || IsSymbol(Peek, ")"))
                    {
                        // A left-out argument is an empty string.
                        arg = Value("", "", ValueExpressionType.String, Peek.Start, Peek.Start);
                    }
                    else
                    {
                        arg = ParseComparison();
                    }
                    ValueExpression literal = arg.Expression as ValueExpression;
                    paramerValues.Add(literal != null && literal.ExpressionType == ValueExpressionType.String
                        ? literal.Text
                        : _text.Substring(arg.Start, arg.End - arg.Start).Trim());
                    func.Expressions.Add(arg.Expression);
                    tree.Children.Add(arg.Tree);
                    if (!IsSymbol(Peek, ","))
                    {
                        break;
                    }
                    Next();
                }
            }
            Token close = Expect(")");
            func.ParamerValue = paramerValues.ToArray();
            func.FunctionKey = _text.Substring(name.Start, close.End - name.Start);
            tree.Text = func.FunctionKey;
            return new Part { Expression = func, Tree = tree, Start = name.Start, End = close.End };
        }

        private static Part Value(string value, string text, ValueExpressionType type, int start, int end)
        {
            return new Part
            {
                Expression = new ValueExpression { Text = value, ExpressionType = type },
                Tree = new ExpressionTree { Type = ExpressionTreeNodeType.Value, Text = text, StartPosition = start },
                Start = start,
                End = end
            };
        }

        private static Part Binary(Token op, Part left, Part right, int type)
        {
            ExpressionTree tree = new ExpressionTree { Type = type, Text = op.Text, StartPosition = op.Start };
            tree.Children.Add(left.Tree);
            tree.Children.Add(right.Tree);
            return new Part
            {
                Expression = new BinaryExpression { Operator = op.Text, LeftExpression = left.Expression, RightExpression = right.Expression },
                Tree = tree,
                Start = left.Start,
                End = right.End
            };
        }

        private static int ComparisonType(string op)
        {
            switch (op)
            {
                case "<>":
                case "!=":
                    return ExpressionTreeNodeType.NotEqual;
                case ">":
                    return ExpressionTreeNodeType.Greater;
                case ">=":
                    return ExpressionTreeNodeType.GreaterOrEqual;
                case "<":
                    return ExpressionTreeNodeType.Lesser;
                case "<=":
                    return ExpressionTreeNodeType.LesserOrEqual;
                default:
                    return ExpressionTreeNodeType.Equal;
            }
        }

        private void AddReference(string name)
        {
            if (!_references.Contains(name))
            {
                _references.Add(name);
            }
        }

        private void Tokenize()
        {
            int i = 0;
            while (i < _text.Length && char.IsWhiteSpace(_text[i]))
            {
                i++;
            }
            if (i < _text.Length && _text[i] == '=')
            {
                i++;
            }
            while (i < _text.Length)
            {
                char c = _text[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (IsDigit(c) || (c == '.' && i + 1 < _text.Length && IsDigit(_text[i + 1])))
                {
                    i = SkipDigits(i);
                    if (i < _text.Length && _text[i] == '.')
                    {
                        i = SkipDigits(i + 1);
                    }
                    if (i + 1 < _text.Length && (_text[i] == 'e' || _text[i] == 'E'))
                    {
                        int j = i + 1;
                        if (j < _text.Length && (_text[j] == '+' || _text[j] == '-'))
                        {
                            j++;
                        }
                        if (j < _text.Length && IsDigit(_text[j]))
                        {
                            i = SkipDigits(j);
                        }
                    }
                    Add(TokenKind.Number, start, i, null);
                }
                else if (c == '"')
                {
                    StringBuilder value = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= _text.Length)
                        {
                            throw new ParseException(string.Format("The string at position {0} has no closing quote", start + 1));
                        }
                        if (_text[i] == '"')
                        {
                            // Two quotes inside a string stand for one.
                            if (i + 1 < _text.Length && _text[i + 1] == '"')
                            {
                                value.Append('"');
                                i += 2;
                                continue;
                            }
                            i++;
                            break;
                        }
                        value.Append(_text[i]);
                        i++;
                    }
                    Add(TokenKind.String, start, i, value.ToString());
                }
                else if (char.IsLetter(c) || c == '_' || c == '$')
                {
                    while (i < _text.Length && (char.IsLetterOrDigit(_text[i]) || _text[i] == '_' || _text[i] == '$'))
                    {
                        i++;
                    }
                    Add(TokenKind.Name, start, i, null);
                }
                else
                {
                    string two = i + 1 < _text.Length ? _text.Substring(i, 2) : "";
                    if (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "==")
                    {
                        i += 2;
                    }
                    else if ("+-*/(),:=<>".IndexOf(c) >= 0)
                    {
                        i++;
                    }
                    else
                    {
                        throw new ParseException(string.Format("Unexpected '{0}' at position {1}", c, i + 1));
                    }
                    Add(TokenKind.Symbol, start, i, null);
                }
            }
            Add(TokenKind.End, _text.Length, _text.Length, null);
        }

        private int SkipDigits(int i)
        {
            while (i < _text.Length && IsDigit(_text[i]))
            {
                i++;
            }
            return i;
        }

        private static bool IsDigit(char c)
        {
            return c >= '0' && c <= '9';
        }

        private void Add(TokenKind kind, int start, int end, string value)
        {
            _tokens.Add(new Token { Kind = kind, Text = _text.Substring(start, end - start), Value = value, Start = start });
        }
    }
}

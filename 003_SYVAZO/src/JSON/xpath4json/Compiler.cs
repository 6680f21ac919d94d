/*
 * Compiles a JSON path string into a linked expression tree in several passes. Unquote splits the
 * text into quoted and unquoted segments, and Tokenize cuts the unquoted segments into symbol and
 * name tokens. Compile then folds parentheses and brackets into function, group and filter
 * containers on a stack. GroupPathTokens wraps runs of path tokens into PATH containers, and
 * BuildExecutionTree nests binary operators by precedence. Link finally turns the token tree into
 * Expression objects. Every pass reports an error by throwing a plain Exception with an
 * "xpath4json: compiler:" message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SYVAZO.JSON.xpath4json
{
  /// <summary>
  /// This class provides a build method to compile a string representation of a path_expression
  /// into its respective expression tree (PathPattern = Expression Tree).
  /// </summary>
  public class Compiler
  {
    /// <summary>
    /// Linking starts at the first child of the execution plan; if the root of the resulting tree
    /// is not a PathExpression, Build throws instead of returning it.
    /// </summary>
    public static PathExpression Build(string xpath)
    {
      Expression result = Compile(xpath).Link();

      if (!(result is PathExpression path))
      {
        throw new Exception("xpath4json: compiler: expression is not a path expression");
      }
      else
      {
        return path;
      }
    }

    /// <summary>
    /// Maps symbol text to token types for Tokenize. The FILTER link also uses it to turn a
    /// filtered symbol such as "." or ".." back into its path expression. "*" always means MULTIPLY
    /// here.
    /// </summary>
    private static readonly Dictionary<string, TokenTypes> _symbols = new Dictionary<string, TokenTypes>()
    {
      { ".", TokenTypes.CURRENT },
      { "..", TokenTypes.UP },
      { "/", TokenTypes.DOWN },
      { "//", TokenTypes.RECURSIVE },
      { "|", TokenTypes.UNION },
      { "@", TokenTypes.PIVOT },
      { "#", TokenTypes.HASH },
      { "(", TokenTypes.LEFT_PARENTHESIS },
      { ")", TokenTypes.RIGHT_PARENTHESIS },
      { "[", TokenTypes.LEFT_BRACKET },
      { "]", TokenTypes.RIGHT_BRACKET },
      { "and", TokenTypes.AND },
      { "or", TokenTypes.OR },
      { "=", TokenTypes.EQUAL },
      { "!=", TokenTypes.NOT_EQUAL },
      { ">=", TokenTypes.GTE },
      { "<=", TokenTypes.LTE },
      { ">", TokenTypes.GT },
      { "<", TokenTypes.LT },
      { "+", TokenTypes.ADD },
      { "-", TokenTypes.SUBTRACT },
      { "*", TokenTypes.MULTIPLY },
      { "div", TokenTypes.DIVIDE },
      { "mod", TokenTypes.MODULO }
    };


    /* The following tokens and token types represent a path expression. */
    private static readonly HashSet<TokenTypes> _pathTokens = new HashSet<TokenTypes>()
    {
      TokenTypes.FILTER,
      /* Path.Named */
      TokenTypes.NAME,
      /* Path.Current */
      TokenTypes.CURRENT,
      /* Path.Parent */
      TokenTypes.UP,
      /* Path.Root */
      TokenTypes.DOWN,
      /* Path.Recursive */
      TokenTypes.RECURSIVE,
      /* Path.Hash */
      TokenTypes.HASH,
      /* Path.Pivot */
      TokenTypes.PIVOT
    };


    // token types represents all tokens accepted by compiler.
    // T_ ... internal token type
    // TS_ ... symbolic (= generic parsing) token type
    // TR_ ... runnable token type for constructing an execution plan on type TS_ tokens
    private enum TokenTypes
    {
      /// <summary>
      /// Holds raw unquoted text from Unquote; Tokenize splits every XPATH segment, so this type
      /// never leaves Tokenize.
      /// </summary>
      XPATH,
      // T, TR
      /* xpath token value */
      NAME,
      // TS, TR

      /* Operators */
      CURRENT,
      // TS
      UP,
      // TS
      DOWN,
      // TS
      RECURSIVE,
      // TS
      HASH,
      // TS
      PIVOT,
      // TS
      UNION,
      // TS
      /* Parenthesis & Brackets */
      LEFT_PARENTHESIS,
      // TS
      RIGHT_PARENTHESIS,
      // TS
      LEFT_BRACKET,
      // TS
      RIGHT_BRACKET,
      // TS
      /* Expression combinatos and operators */
      AND,
      // TR
      OR,
      // TR
      EQUAL,
      // TR
      NOT_EQUAL,
      // TR
      GTE,
      // TR
      LTE,
      // TR
      GT,
      // TR
      LT,
      // TR
      ADD,
      // TR
      SUBTRACT,
      // TR
      MULTIPLY,
      // TR
      DIVIDE,
      // TR
      MODULO,
      // TR

      /* Constant definition */
      STRING,
      // TS, TR

      /* The following are token types to construct a token tree by recognizing containers (aka group, function, filter). */
      GROUP,
      // TC, supports container methods
      FILTER,
      // TC, supports container methods
      FUNCTION,
      // TC, supports container methods
      PATH,
      // TC, supports container methods
      EXECUTION_PLAN // TC, supports container methods
    }

    /// <summary>
    /// Leaf token, which is either a symbol, a name or a string constant.
    /// </summary>
    private class Token
    {
      public TokenTypes TokenType
      {
        get;
        set;
      }

      /// <summary>
      /// Value is settable because Compile overwrites a "#" token's value with the name that
      /// follows it.
      /// </summary>
      public string Value
      {
        get;
        set;
      }

      public override string ToString()
      {
        return $"{TokenType}: {Value}";
      }

      public Token(TokenTypes tokenType, string value)
      {
        TokenType = tokenType;
        Value = value;
      }

      /// <summary>
      /// Only the leaf types listed here have an expression; other types, such as operators or
      /// parentheses, throw when linked on their own.
      /// </summary>
      public virtual Expression Link()
      {
        switch (TokenType)
        {
          case TokenTypes.DOWN:
            return new RootPathExpression();

          case TokenTypes.NAME:
            return new NamedPathExpression(Value);

          case TokenTypes.STRING:
            return new StringExpression(Value);

          case TokenTypes.HASH:
            return new HashPathExpression(Value);

          case TokenTypes.PIVOT:
            return new PivotPathExpression();

          case TokenTypes.CURRENT:
            return new CurrentPathExpression();

          case TokenTypes.UP:
            return new ParentPathExpression();

          case TokenTypes.RECURSIVE:
            return new RecursivePathExpression();
        }

        throw new Exception($"xpath4json: compiler: link: {TokenType} not supported");
      }
    }

    /// <summary>
    /// Token holding an ordered child list. Its type must be one of the keys of _containerFormats.
    /// </summary>
    private class ContainerToken : Token
    {
      /// <summary>
      /// Doubles as the whitelist the constructor checks; for example, a FILTER on "a" prints as
      /// "FILTER: a[children]".
      /// </summary>
      private static readonly Dictionary<TokenTypes, string> _containerFormats = new Dictionary<TokenTypes, string>()
      {
        { TokenTypes.GROUP, "{0}({1})" },
        { TokenTypes.FILTER, "{0}[{1}]" },
        { TokenTypes.FUNCTION, "{0}({1})" },
        { TokenTypes.PATH, "{0}({1})" },
        { TokenTypes.EXECUTION_PLAN, "{1}" }
      };

      /// <summary>
      /// Function names that take an argument, linked with the first child only.
      /// </summary>
      private static readonly Dictionary<string, FunctionExpression.FUNCTION> _mapFunctions = new Dictionary<string, FunctionExpression.FUNCTION>()
      {
        { "not", FunctionExpression.FUNCTION.NOT },
        { "count", FunctionExpression.FUNCTION.COUNT },
        { "number", FunctionExpression.FUNCTION.NUMBER },
        { "string", FunctionExpression.FUNCTION.STRING }
      };

      /// <summary>
      /// Names linked as constants; any parentheses content is ignored for these.
      /// </summary>
      private static readonly Dictionary<string, ConstantExpression.FUNCTION> _mapConstants = new Dictionary<string, ConstantExpression.FUNCTION>()
      {
        { "true", ConstantExpression.FUNCTION.TRUE },
        { "false", ConstantExpression.FUNCTION.FALSE },
        { "null", ConstantExpression.FUNCTION.NULL }
      };


      public List<Token> Children {
        get;
        private set;
      } = new List<Token>();

      public ContainerToken(TokenTypes tokenType, string value, IList<Token> children) : base(tokenType, value)
      {
        if (!_containerFormats.ContainsKey(tokenType))
        {
          throw new Exception(string.Format("xpath4json: compiler: {0} is not a container token!", tokenType));
        }

        Children.AddRange(children);
      }

      public override string ToString()
      {
        return string.Format(_containerFormats[TokenType], base.ToString(), string.Join(", ", from c in Children select c.ToString()));
      }

      /// <summary>
      /// Dispatches on the container kind; each case links child tokens recursively.
      /// </summary>
      public override Expression Link()
      {
        switch (TokenType)
        {
          case TokenTypes.GROUP:
            // After BuildExecutionTree, a group's operands and operators are normally folded into
            // one node; only the first child is linked.
            if (Children.Count > 0)
            {
              return Children[0].Link();
            }
            else
            {
              throw new Exception("xpath4json: compiler: link: empty group");
            }
          case TokenTypes.FUNCTION:
            // A known function with empty parentheses, such as "count()", falls through to the
            // "unknown function" exception.
            if (_mapFunctions.ContainsKey(Value))
            {
              if (Children.Count > 0)
              {
                return new FunctionExpression(_mapFunctions[Value], Children[0].Link());
              }
            }
            else if (_mapConstants.ContainsKey(Value))
            {
              return new ConstantExpression(_mapConstants[Value]);
            }
            throw new Exception($"xpath4json: compiler: link: unknown function {Value}");
          case TokenTypes.FILTER:
            // The filter's Value is the text of the token it was attached to. A symbol like "." or
            // "@" is linked through its own type, and the first child becomes the selector; "a[]"
            // gets a null selector.
            if (_symbols.ContainsKey(Value))
            {
              if (new Token(_symbols[Value], Value).Link() is PathExpression ret)
              {
                ret.Selector = Children.Count > 0 ? Children[0].Link() : null;
                return ret;
              }
            }
            // Any other value, including a hash token's renamed value, is linked as a named step.
            if (new Token(TokenTypes.NAME, Value).Link() is PathExpression named)
            {
              named.Selector = Children.Count > 0 ? Children[0].Link() : null;
              return named;
            }
            throw new Exception($"xpath4json: compiler: link: filter {Value} is unknown");
          // Chains the path steps through Next. A "/" is kept only as the first step, where it
          // becomes the root, so "/a/b" links Root→a→b and "a/b" links a→b. Children that do not
          // link to a PathExpression are skipped.
          case TokenTypes.PATH:
            List<PathExpression> pathTokenList = new List<PathExpression>();
            foreach (Token child in Children)
            {
              if (!(child.TokenType == TokenTypes.DOWN) || pathTokenList.Count <= 0)
              {
                if (child.Link() is PathExpression pe)
                {
                  if (pathTokenList.Count > 0)
                  {
                    pathTokenList.Last().Next = pe;
                  }
                  pathTokenList.Add(pe);
                }
              }
            }
            // The head of the chain stands for the whole path.
            return pathTokenList.First();
          default:
            throw new Exception(string.Format("xpath4json: compiler: link: cannot link token of type {0}", TokenType));
        }
      }

      /// <summary>
      /// Works bottom-up: nested containers are grouped first, then each run of consecutive path
      /// tokens is wrapped in one PATH container. For example, [a, /, b, =, 'x'] becomes [PATH(a,
      /// /, b), =, 'x']. FILTER is a path token, so "a/b[c]" stays in a single PATH.
      /// </summary>
      public void GroupPathTokens()
      {
        foreach (Token token in Children)
        {
          if (token is ContainerToken container)
          {
            container.GroupPathTokens();
          }
        }
        List<Token> result = new List<Token>();
        List<Token> temp = new List<Token>();
        foreach (Token token in Children)
        {
          if (_pathTokens.Contains(token.TokenType))
          {
            temp.Add(token);
            continue;
          }
          // A non-path token ends the current run, so the run is flushed before the token is
          // copied.
          if (temp.Count > 0)
          {
            result.Add(new ContainerToken(TokenTypes.PATH, string.Empty, temp));
            temp.Clear();
          }
          result.Add(token);
        }
        // Flushes a run that reaches the end of the list.
        if (temp.Count > 0)
        {
          result.Add(new ContainerToken(TokenTypes.PATH, string.Empty, temp));
          temp.Clear();
        }
        Children.Clear();
        Children.AddRange(result);
      }

      /// <summary>
      /// Nested containers are reduced first, so an operand is already a single node when operators
      /// combine it. Each pass then binds one precedence level, from tightest to loosest. For
      /// example, "a = 1 or b = 2" becomes [=(a,1), or, =(b,2)] and then or(=(a,1), =(b,2)).
      /// </summary>
      public void BuildExecutionTree()
      {
        foreach (Token token in Children)
        {
          if (token is ContainerToken container)
          {
            container.BuildExecutionTree();
          }
        }
        BuildBranches(TokenTypes.UNION);
        BuildBranches(new HashSet<TokenTypes>() { TokenTypes.MULTIPLY, TokenTypes.DIVIDE, TokenTypes.MODULO });
        BuildBranches(new HashSet<TokenTypes>() { TokenTypes.ADD, TokenTypes.SUBTRACT });
        BuildBranches(new HashSet<TokenTypes>() { TokenTypes.GTE, TokenTypes.GT, TokenTypes.LTE, TokenTypes.LT });
        BuildBranches(new HashSet<TokenTypes>() { TokenTypes.EQUAL, TokenTypes.NOT_EQUAL });
        BuildBranches(TokenTypes.AND);
        BuildBranches(TokenTypes.OR);
      }

      private void BuildBranches(TokenTypes tokenType) { BuildBranches(new HashSet<TokenTypes>() { tokenType }); }

      /// <summary>
      /// Repeatedly replaces the leftmost unbuilt operator of the given level, together with its
      /// two neighbours, by a BinaryOperatorToken. This makes operators left-associative: "a - b -
      /// c" becomes -(-(a,b),c).
      /// </summary>
      private void BuildBranches(HashSet<TokenTypes> tokenTypes)
      {
        List<Token> tokens = new List<Token>(Children);

        // A built node keeps its operator's TokenType, so built nodes must be excluded; otherwise
        // the loop would match them again.
        while (tokens.FindAll(m => tokenTypes.Contains(m.TokenType) && !(m is BinaryOperatorToken)).Count > 0)
        {
          int pos = tokens.FindIndex(m => tokenTypes.Contains(m.TokenType) && !(m is BinaryOperatorToken));
          /* breaking rule #1, an operator cannot be at position zero. */
          if (pos == 0)
          {
            throw new Exception($"xpath4json: compiler: operation {tokens[pos].TokenType} requires left-hand argument");
          }
          /* breaking rule #2, an opeerator cannot be the last element in the list. */
          if (pos == tokens.Count - 1)
          {
            throw new Exception($"xpath4json: compiler: operation {tokens[pos].TokenType} requires right-hand argument");
          }
          // Replaces the three tokens [left, op, right] at pos-1 with one node, so the list
          // shrinks by two on each step.
          BinaryOperatorToken result = new BinaryOperatorToken(tokens[pos], tokens[pos - 1], tokens[pos + 1]);
          tokens.RemoveRange(pos - 1, 3);
          tokens.Insert(pos - 1, result);
        }

        Children.Clear();
        Children.AddRange(tokens);
      }
    }

    /// <summary>
    /// Operator node built by BuildBranches. It is not a ContainerToken, so the passes above never
    /// walk into Left or Right again.
    /// </summary>
    private class BinaryOperatorToken : Token
    {
      private static readonly Dictionary<TokenTypes, BinaryOperatorExpression.OPERATOR> _map = new Dictionary<TokenTypes, BinaryOperatorExpression.OPERATOR>()
      {
        { TokenTypes.AND, BinaryOperatorExpression.OPERATOR.AND },
        { TokenTypes.OR, BinaryOperatorExpression.OPERATOR.OR },
        { TokenTypes.EQUAL, BinaryOperatorExpression.OPERATOR.EQUAL },
        { TokenTypes.NOT_EQUAL, BinaryOperatorExpression.OPERATOR.NOT_EQUAL },
        { TokenTypes.LT, BinaryOperatorExpression.OPERATOR.LT },
        { TokenTypes.LTE, BinaryOperatorExpression.OPERATOR.LTE },
        { TokenTypes.GT, BinaryOperatorExpression.OPERATOR.GT },
        { TokenTypes.GTE, BinaryOperatorExpression.OPERATOR.GTE },
        { TokenTypes.ADD, BinaryOperatorExpression.OPERATOR.ADD },
        { TokenTypes.SUBTRACT, BinaryOperatorExpression.OPERATOR.SUBTRACT },
        { TokenTypes.MULTIPLY, BinaryOperatorExpression.OPERATOR.MULTIPLY },
        { TokenTypes.DIVIDE, BinaryOperatorExpression.OPERATOR.DIVIDE },
        { TokenTypes.MODULO, BinaryOperatorExpression.OPERATOR.MODULO }
      };


      public Token Left {
        get;
        private set;
      }

      public Token Right {
        get;
        private set;
      }

      public override string ToString()
      {
        return string.Format("{0}(LEFT: {1}, RIGHT: {2})", base.ToString(), Left, Right);
      }

      /// <summary>
      /// Copies the operator's type and text, so the node prints and links as that operator.
      /// </summary>
      public BinaryOperatorToken(Token op, Token left, Token right) : base(op.TokenType, op.Value)
      {
        Left = left;
        Right = right;
      }

      /// <summary>
      /// Arithmetic, comparison and logical types go to BinaryOperatorExpression; UNION builds a
      /// union of two paths.
      /// </summary>
      public override Expression Link()
      {
        if (_map.ContainsKey(TokenType))
        {
          return new BinaryOperatorExpression(_map[TokenType], Left.Link(), Right.Link());
        }
        if (TokenType == TokenTypes.UNION)
        {
          return new UnionPathExpression(Left.Link(), Right.Link());
        }
        throw new Exception($"xpath4json: compiler: link: cannot link binary operation {TokenType}");
      }
    }

    /// <summary>
    /// Root container of the whole expression; linking uses only its first child.
    /// </summary>
    private class ExecutionPlan : ContainerToken
    {
      public Token Start
      {
        get
        {
          return Children[0];
        }
      }

      public ExecutionPlan(IList<Token> children) : base(TokenTypes.EXECUTION_PLAN, string.Empty, children)
      {
        if (!children.Any())
        {
          throw new Exception("xpath4json: compiler: execution plan is empty");
        }
      }

      public override Expression Link()
      {
        return Start.Link();
      }
    }

    /// <summary>
    /// Shift-reduce over the token list. Ordinary tokens are pushed; a closing parenthesis or
    /// bracket pops back to its opener and pushes one container. At the end, the stack, read from
    /// bottom to top, becomes the execution plan.
    /// </summary>
    private static ExecutionPlan Compile(string xpath)
    {
      Stack<Token> stack = new Stack<Token>();
      
      // Pops tokens until the given opener is found, which is discarded, and returns them in
      // source order; if the stack runs out first, it throws.
      List<Token> EnclosedTokens(TokenTypes containerStart)
      {
        List<Token> tokens = new List<Token>();
        
        while (stack.Count > 0)
        {
          Token t = stack.Pop();
          
          if (t.TokenType == containerStart)
          {
            return tokens;
          }
          else
          {
            // Inserting at the front undoes the reversed pop order.
            tokens.Insert(0, t);
          }
        }
        
        throw new Exception($"xpath4json: compiler: unbalanced token sequence, missing {containerStart}");
      }
      
      foreach (Token token in Tokenize(xpath))
      {
        // A NAME just before the parenthesis makes it a call: "count(a)" gives FUNCTION count[a],
        // while "/(a)" gives a GROUP.
        if (token.TokenType == TokenTypes.RIGHT_PARENTHESIS)
        {
          List<Token> children = EnclosedTokens(TokenTypes.LEFT_PARENTHESIS);
          if (stack.Count > 0 && stack.Peek().TokenType == TokenTypes.NAME)
          {
            Token function = stack.Pop();
            stack.Push(new ContainerToken(TokenTypes.FUNCTION, function.Value, children));
          }
          else
          {
            stack.Push(new ContainerToken(TokenTypes.GROUP, string.Empty, children));
          }
        }
        else if (token.TokenType == TokenTypes.RIGHT_BRACKET)
        {
          // A filter attaches to the token just before "[", which must be a plain path token; a
          // container there, such as a filter in "a[1][2]", is rejected.
          List<Token> children = EnclosedTokens(TokenTypes.LEFT_BRACKET);
          if (stack.Count == 0)
          {
            throw new Exception("xpath4json: compiler: filtering expression must succeed a path expression");
          }
          if (!_pathTokens.Contains(stack.Peek().TokenType))
          {
            throw new Exception($"xpath4json: compiler: filtering expression does not apply to {stack.Peek().TokenType}");
          }
          if (stack.Peek() is ContainerToken)
          {
            throw new Exception("xpath4json: compiler: multi-dimensional filtering expressions are not supported");
          }
          // The target token is replaced by a FILTER that carries its text and the bracket
          // contents.
          stack.Push(new ContainerToken(TokenTypes.FILTER, stack.Pop().Value, children));
        }
        else if (stack.Count > 0 && stack.Peek().TokenType == TokenTypes.HASH && stack.Peek().Value == "#")
        {
          // Reached only while the top of the stack is a bare "#". The following NAME renames it,
          // so "#id" becomes a HASH token with value "id"; later tokens no longer match, because
          // the value is no longer "#".
          if (token.TokenType == TokenTypes.NAME)
          {
            stack.Peek().Value = token.Value;
          }
          else
          {
            throw new Exception($"xpath4json: compiler: {token.TokenType} not allowed after hash operator, expected {TokenTypes.NAME}");
          }
        }
        else
        {
          stack.Push(token);
        }
      }
      
      // The stack is popped into a list in source order, then the first token must start a path,
      // so an input such as "'x'" is rejected.
      List<Token> execPlanTokens = new List<Token>();
      
      if (stack.Count == 0)
      {
        throw new Exception("xpath4json: compiler: xpath undefined, no statement provided");
      }
      else
      {
        while (stack.Count > 0) execPlanTokens.Insert(0, stack.Pop());
      }
      
      if (!_pathTokens.Contains(execPlanTokens[0].TokenType))
      {
        throw new Exception($"xpath4json: compiler: xpath must begin with path expression, not with {execPlanTokens[0].TokenType}");
      }
      
      // Order matters: grouping must come before tree building, so that whole paths act as single
      // operands.
      ExecutionPlan execPlan = new ExecutionPlan(execPlanTokens);
      execPlan.GroupPathTokens();
      execPlan.BuildExecutionTree();
      
      return execPlan;
    }

    /// <summary>
    /// Quoted NAME and STRING segments pass through unchanged, so a double-quoted name may contain
    /// "/", "-" or spaces. Unquoted text is cut at each symbol matched by the regex, and the
    /// trimmed text between symbols becomes NAME tokens.
    /// </summary>
    private static IList<Token> Tokenize(string xpath)
    {
      List<Token> tokens = new List<Token>();
      
      // Pieces that are only whitespace, such as the gap in "a = b", are dropped.
      void AddNameToken(string value)
      {
        if (!String.IsNullOrWhiteSpace(value))
        {
          tokens.Add(new Token(TokenTypes.NAME, value.Trim()));
        }
      }

      foreach (Token token in Unquote(xpath))
      {
        if (token.TokenType != TokenTypes.XPATH)
        {
          tokens.Add(token);
        }
        else if (!String.IsNullOrEmpty(token.Value))
        {
          int endSymbolPosition = 0;
          // Alternatives that can overlap are written longest first ("..", "//", "!=", "<=",
          // ">="), so those are taken as one symbol. The word operators need word boundaries, so
          // "divide" stays a name. Unquoted "." and "-" always split, so "a.b" gives a, CURRENT,
          // b.
          foreach (Match m in Regex.Matches(token.Value, "\\.{1,2}|/{1,2}|\\*|#|@|\\(|\\)|\\[|\\]|[\\!\\<\\>]?\\=|\\>|\\<|\\+|\\-|\\*|\\bdiv\\b|\\bmod\\b|\\band\\b|\\bor\\b|\\|"))
          {
            if (!m.Success)
            {
              continue;
            }
            // Text between the previous symbol and this match is a name.
            if (endSymbolPosition < m.Index)
            {
              AddNameToken(token.Value.Substring(endSymbolPosition, m.Index - endSymbolPosition));
            }
            if (_symbols.ContainsKey(m.Value))
            {
              tokens.Add(new Token(_symbols[m.Value], m.Value));
            }
            else
            {
              throw new Exception("xpath4json: compiler: unknown symbol " + m.Value);
            }
            // Moves past the symbol so the next gap starts after it.
            endSymbolPosition = m.Index + m.Length;
          }
          // Any text after the last symbol is also a name.
          if (endSymbolPosition < token.Value.Length)
          {
            AddNameToken(token.Value.Substring(endSymbolPosition));
          }
        }
      }
      return tokens;
    }

    /// <summary>
    /// Character state machine that splits the input into XPATH (unquoted), NAME (double-quoted)
    /// and STRING (single-quoted) tokens. For example, a"b/c"'x' gives XPATH a, NAME b/c, XPATH "",
    /// STRING x, XPATH "".
    /// </summary>
    private static IList<Token> Unquote(string xpath)
    {
      List<Token> tokens = new List<Token>();
      Token token = new Token(TokenTypes.XPATH, string.Empty);
      bool openQuoteDouble = false;
      bool openQuoteSingle = false;
      bool openQuoteEscape = false;

      foreach (char c in xpath)
      {
        // Inside quotes, a backslash is dropped and the next character is taken as it is, so \" or
        // \' do not close the quote.
        if (openQuoteEscape)
        {
          token.Value += c;
          openQuoteEscape = false;
        }
        else if (openQuoteDouble)
        {
          if (c == '\\')
          {
            openQuoteEscape = true;
          }
          else if (c == '"')
          {
            // The closing quote ends the segment and starts a new unquoted one, which may stay
            // empty; Tokenize skips empty XPATH tokens.
            tokens.Add(token);
            token = new Token(TokenTypes.XPATH, string.Empty);
            openQuoteDouble = false;
          }
          else
          {
            token.Value += c;
          }
        }
        else if (openQuoteSingle)
        {
          if (c == '\\')
          {
            openQuoteEscape = true;
          }
          else if (c == '\'')
          {
            tokens.Add(token);
            token = new Token(TokenTypes.XPATH, string.Empty);
            openQuoteSingle = false;
          }
          else
          {
            token.Value += c;
          }
        }
        else if (c == '"')
        {
          // An opening quote always ends the current unquoted segment, even when that segment is
          // empty.
          tokens.Add(token);
          token = new Token(TokenTypes.NAME, string.Empty);
          openQuoteDouble = true;
        }
        else if (c == '\'')
        {
          tokens.Add(token);
          token = new Token(TokenTypes.STRING, string.Empty);
          openQuoteSingle = true;
        }
        else
        {
          token.Value += c;
        }
      }
      // The trailing segment is always added, so an empty input gives one empty XPATH token.
      tokens.Add(token);

      // Any quote still open at the end of the input is an error.
      if (openQuoteDouble)
      {
        throw new Exception("xpath4json: compiler: unbalanced name quote, expected \"");
      }
      if (openQuoteSingle)
      {
        throw new Exception("xpath4json: compiler: unbalanced string quote, expected '");
      }
      if (openQuoteEscape)
      {
        throw new Exception("xpath4json: compiler: ending with escape character (\\)");
      }
      // Callers get a read-only view.
      return tokens.AsReadOnly();
    }
  }
}

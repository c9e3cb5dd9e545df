/*
 * Carries one lexer token: its kind, its text and any parsed value.
 */
using System;

namespace Lanralin.Core
{
    public class FCToken
    {
        public FCTokenKind TokenKind;
        public String Token;
        public Object Value;
        public FCToken(String tok, FCTokenKind tk, Object val)
        {
            Token = tok;
            TokenKind = tk;
            Value = val;
        }
    }
}

/*
 * Holds a token together with the previous token.
 */
using System.Collections.Concurrent;


namespace LorroRix {
   internal class TokenInfo {
      internal Token Token;
      internal Token Prevtoken;
   }

}

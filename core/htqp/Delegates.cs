/*
 * Generic delegate types for typed functions: each fN takes N arguments and returns X, and f takes
 * none. The numbering jumps from nine to 26.
 */
namespace htqp {
  // The typed functions HttpRPCServer.Listen takes: X is the result, A.. the arguments.
  public delegate X f<X>();
  public delegate X f1<X, A>(A a);
  public delegate X f2<X, A, B>(A a, B b);
  public delegate X f3<X, A, B, C>(A a, B b, C c);
  public delegate X f4<X, A, B, C, D>(A a, B b, C c, D d);
  public delegate X f5<X, A, B, C, D, E>(A a, B b, C c, D d, E e);
  public delegate X f6<X, A, B, C, D, E, F>(A a, B b, C c, D d, E e, F f);
  public delegate X f7<X, A, B, C, D, E, F, G>(A a, B b, C c, D d, E e, F f, G g);
  public delegate X f8<X, A, B, C, D, E, F, G, H>(A a, B b, C c, D d, E e, F f, G g, H h);
  public delegate X f9<X, A, B, C, D, E, F, G, H, I>(A a, B b, C c, D d, E e, F f, G g, H h, I i);
  /// <summary>
  /// X is left out of the argument type names because it names the result, so Y follows W, and A1
  /// and A2 bring the count to 26.
  /// </summary>
  public delegate X f26<X, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, Y, A1, A2>(A a, B b, C c, D d, E e, F f, G g, H h, I i, J j, K k, L l, M m, N n, O o, P p, Q q, R r, S s, T t, U u, V v, W w, Y y, A1 a1, A2 a2);
}

/*
 * Equality and hashing defer to the object from GetTuple, so tuples with equal values match; a
 * null or non-IEquatableTuple argument compares unequal.
 */
using System;
using System.Windows.Threading;

namespace VelreTro.Utils
{
  /// <summary>
  /// Class IEquatableTupleExtensions.
  /// </summary>
  public static class IEquatableTupleExtensions
  {
    public static int GetTupleHashCode(this IEquatableTuple t)
    {
      return t.GetTuple().GetHashCode();
    }

    public static bool TupleEquals(this IEquatableTuple t, Object obj)
    {
      IEquatableTuple other = obj as IEquatableTuple;
      return other != null && t.GetTuple().Equals(other.GetTuple());
    }
  }
}

using System;

namespace VelreTro.Utils
{
  /// <summary>
  /// Equatable tuple definition
  /// Equality Comparison Definition Shortcut
  /// </summary>
  public abstract class EquatableTuple : IEquatableTuple, IEquatable<IEquatableTuple>
  {
    /// <summary>
    /// Must implement on inherited class
    /// </summary>
    public abstract object GetTuple();

    /// <summary>
    /// Equality Comparison Definition Shortcut
    /// </summary>
    /// <param name="obj">object to compare equality to self</param>
    /// <returns>True if equal value, false otherwise</returns>
    public override bool Equals(object obj)
    {
      // Equality depends only on the value from GetTuple, so two different subclasses with equal
      // tuples compare equal.
      return IEquatableTupleExtensions.TupleEquals(this, obj);
    }

    /// <summary>
    /// Hash code follows the same tuple as Equals, keeping equal objects in the same hash bucket.
    /// </summary>
    public override int GetHashCode()
    {
      return IEquatableTupleExtensions.GetTupleHashCode(this);
    }

    public bool Equals(IEquatableTuple other)
    {
      return IEquatableTupleExtensions.TupleEquals(this, other);
    }
  }
}

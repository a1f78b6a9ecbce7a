using System;

namespace VelreTro.Utils
{
    /// <summary>
    /// Typically, you'll want an abstract proxy class for this stuff instead of using this class directly.
    /// I.e.:
    /// 
    /// class MyTuple : EquatableTuple {
    ///     public MyTuple(int value1, int value2, string value3) {
    ///         this.Value1 = value1;
    ///         this.Value2 = value2;
    ///         this.Value3 = value3;
    ///     }
    /// 
    ///     public int Value1 {
    ///         get;
    ///     }
    ///     
    ///     public int Value2 {
    ///         get;
    ///     }
    ///     
    ///     public string Value3 {
    ///         get;
    ///     }
    /// 
    ///     public override object GetTuple() {
    ///         return (this.Value1, this.Value2, this.Value3);
    ///     }
    /// }
    /// </summary>
    public interface IEquatableTuple : IEquatable<IEquatableTuple>
    {
        /// <summary>
        /// Returns the value whose equality and hash define this object's identity; it should be a
        /// value tuple of immutable members so identity cannot change after the object is stored as
        /// a key.
        /// </summary>
        object GetTuple();
    }
}

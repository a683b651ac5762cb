namespace SELRIVAN
{
    // ReSharper disable once InconsistentNaming

    /// <summary>
    ///     Reference enabled boolean for use with ReadOnlyCollection <see cref="System.Collections.ObjectModel.ReadOnlyCollection{T}" />
    /// </summary>
    public class Bool
    {
        #region CTOR

        /// <summary>
        ///     Value constructor
        /// </summary>
        /// <param name="oq_value">
        ///     Initial value for <see cref="Value" />.
        /// </param>
        public Bool(bool oq_value = false)
        {
            // Wraps a bool in a reference type so that collection elements can be changed in
            // place.
            Value = oq_value;
        }

        /// <summary>
        ///     Copy constructor
        /// </summary>
        /// <param name="oc_copy">
        ///     Instance which values should be copied.
        /// </param>
        public Bool(Bool oc_copy)
        {
            // Copies the value only, so source and copy change independently.
            Value = oc_copy.Value;
        }

        #endregion CTOR

        #region PUBLIC PROPERTIES

        /// <summary>
        ///     Actual boolean value
        /// </summary>
        public bool Value { get; set; }

        #endregion PUBLIC PROPERTIES
    } // class Bool
} // namespace SELRIVAN

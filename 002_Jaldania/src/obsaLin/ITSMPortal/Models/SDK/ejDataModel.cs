namespace obsaLin.ITSMPortal.Models.SDK
{
    using System.Collections.Generic;

    /// <summary>
    /// Class for holding the Items and Count of Items from Server
    /// </summary>
    /// <typeparam name="T">Generic type T of class</typeparam>
    public class ejDataModel<T>
        where T : class
    {
        /// <summary>
        /// Gets or sets the total count of Items in the Server
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// Gets or sets Items list
        /// </summary>
        public List<T> Items { get; set; }

        /// <summary>
        /// Gets or sets the debug output to the UI 
        /// </summary>
        public string DebugOutput { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ejDataModel{T}"/> class
        /// </summary>
        /// <param name="items">List or Items of type T</param>
        /// <param name="count">Count of Items in SCSM SDK</param>
        public ejDataModel(List<T> items, int count)
        {
            // The list is kept by reference, not copied.
            Items = items;
            // Count is the server's total and may be larger than Items.Count when only one page is
            // loaded.
            Count = count;
        }
    }
}

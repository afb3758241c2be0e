/*
 * The statistics record of one store. FileStore and DriverStore each make one for the description
 * they are created with, and their copies share it.
 */
namespace DALTALIX.Store
{
    public class StoreStats
    {
        public StoreStats(string description)
        {
            Description = description;
        }

        /// <summary>
        /// The description of the store that made this record.
        /// </summary>
        public string Description { get; private set; }
    }
}

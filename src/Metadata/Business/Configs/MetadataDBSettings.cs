/*
 * Holds the database connection string for the metadata store.
 */
namespace GALREVAN.Metadata.Business.Configs
{
    public class MetadataDBSettings
    {
        public string ConnectionString { get; set; }
    }
}

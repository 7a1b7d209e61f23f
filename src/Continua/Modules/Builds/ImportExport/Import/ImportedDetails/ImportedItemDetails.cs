namespace Continua.Modules.Builds.ImportExport.Import.ImportedDetails
{
    /// <summary>
    /// This class represents an imported item results details with the state if the item had to be created.
    /// </summary>
    public class ImportedItemDetails
    {
        /// <summary>
        /// OldName lets an item in the file be matched to an existing database item after a rename.
        /// </summary>
        public ImportedItemDetails(string oldName, bool created)
        {
            OldName = oldName;
            Created = created;
        }

        /// <summary>
        /// A ghost name to track the former item, so Configurations in the import file are understood as the same item
        /// existing in the database if it does exist.
        /// </summary>
        public string OldName { get; set; }

        /// <summary>
        /// Creation status of the imported item.
        /// </summary>
        public bool Created { get; set; }
    }
}

/*
 * Property holders form a tree: a root's data holds an imported file's name and size, plus a diff
 * that pairs the model and tpeversion strings of the imported and current sides.
 */
namespace Selmeria.Device.Configuration
{
    public class ImportConfigData
    {
        public ImportConfigData()
        {

        }

        public string fileName { get; set; }

        public int fileSize { get; set; }

        /// <summary>
        /// Stays null until assigned, because the empty constructor sets nothing; fileSize likewise
        /// starts at zero.
        /// </summary>
        public Diff diff { get; set; }
    }

    public class Current
    {
        public Current()
        {

        }

        public string model { get; set; }

        public string tpeversion { get; set; }
    }

    public class Imported
    {
        public Imported()
        {

        }

        public string model { get; set; }

        public string tpeversion { get; set; }
    }

    public class Diff
    {
        public Diff()
        {

        }

        public Imported imported { get; set; }


        public Current current { get; set; }
    }

    public class ImportConfigRoot
    {
        public ImportConfigRoot()
        {

        }

        public ImportConfigData data { get; set; }
    }
}

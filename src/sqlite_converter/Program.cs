/*
 * Copies selected tables of a catalog file into a new SQLite file. It creates lrdashboard.db in
 * the working directory, picks a file ending in lrcat from that directory, has Queries create four
 * empty tables and their indexes, and then copies each table's rows with Queries.extractAndLoad.
 * The target connection stays open for the whole run, while the source connection is opened and
 * closed inside each copy call.
 */
using System;
using System.IO;

using System.Data.SQLite;

namespace LRDashboard_Converter
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.ForegroundColor = ConsoleColor.Cyan;

            Console.WriteLine(" _      _____    _____            _     _                         _ ");
            Console.WriteLine("| |    |  __ \\  |  __ \\          | |   | |                       | |");
            Console.WriteLine("| |    | |__) | | |  | | __ _ ___| |__ | |__   ___   __ _ _ __ __| |");
            Console.WriteLine("| |    |  _  /  | |  | |/ _` / __| '_ \\| '_ \\ / _ \\ / _` | '__/ _` |");
            Console.WriteLine("| |____| | \\ \\  | |__| | (_| \\__ \\ | | | |_) | (_) | (_| | | | (_| |");
            Console.WriteLine("|______|_|  \\_\\ |_____/ \\__,_|___/_| |_|_.__/ \\___/ \\__,_|_|  \\__,_|");
            Console.WriteLine("");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("Lightroom Dashboard Catalog Converter");
            Console.WriteLine("www.photo-catalog-tool.example");
            Console.WriteLine("twitter.com/catalogtool");
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("");

            // The output file is created before the catalog search, so lrdashboard.db exists even
            // when the run stops because no catalog was found.
            SQLiteConnection.CreateFile("lrdashboard.db");
            Console.WriteLine("");

            SQLiteConnection db = new SQLiteConnection("Data Source=lrdashboard.db;Version=3;");
            db.Open();

            // find file
            string fname = "";
            // Searches only the working directory, not its subfolders; when several names match,
            // the last one that GetFiles returns wins.
            foreach(string filename in Directory.GetFiles("."))
            {
                // Ordinal comparison makes the match case-sensitive, and no dot is required, so
                // any name ending in those five letters qualifies.
                if (filename.EndsWith("lrcat", StringComparison.Ordinal))
                {
                    fname = filename;
                }
            }

            // if file not found, error
            if(fname == "")
            {
                Console.WriteLine("###########################");
                Console.WriteLine("No Catalog File Found");
                Console.WriteLine("Press Any Key To Close");
                Console.WriteLine("###########################");

                // Waits for a key so the message stays visible, then exits before any table is
                // created.
                Console.ReadKey();
                return;
            }

            Console.WriteLine("Found Catalog: " + fname);
            // Each table must exist before extractAndLoad runs, because its INSERT statements name
            // the table and would fail on every row otherwise.
            Queries q = new Queries();
            q.create_Adobe_images(db);
            q.create_Exif(db);
            q.create_CameraExif(db);
            q.create_LensExif(db);
            // Indexes are built before any rows are loaded, so SQLite keeps them updated during
            // every insert.
            q.create_Indexes(db);

            // Left closed here; extractAndLoad opens it at the start of each call and closes it at
            // the end.
            SQLiteConnection source = new SQLiteConnection("Data Source=" + fname);

            Console.WriteLine("---------------------");
            Console.WriteLine("Loading Image Data");
            Console.WriteLine("---------------------");
            q.extractAndLoad(source, db, "Adobe_images");

            Console.WriteLine("---------------------");
            Console.WriteLine("Loading EXIF Data");
            Console.WriteLine("---------------------");
            q.extractAndLoad(source, db, "AgHarvestedExifMetadata");

            Console.WriteLine("---------------------");
            Console.WriteLine("Loading Lens Data");
            Console.WriteLine("---------------------");
            q.extractAndLoad(source, db, "AgInternedExifLens");

            Console.WriteLine("---------------------");
            Console.WriteLine("Loading Camera Data");
            Console.WriteLine("---------------------");
            q.extractAndLoad(source, db, "AgInternedExifCameraModel");

            db.Close();

            Console.WriteLine("");
            Console.WriteLine("---------------------");
            Console.WriteLine("lrdashboard.db Generated!");
            Console.WriteLine("---------------------");
            Console.WriteLine("File Stats:");
            // Sizes use integer division by 1000 and then by 1024, so a 5,000,000-byte file prints
            // as 5000 / 1024 = 4.
            Console.WriteLine("=> Catalog File: " + new FileInfo(fname).Length / 1000 / 1024 + " Megabytes");
            Console.WriteLine("=> lrdashboard.db: " + new FileInfo("./lrdashboard.db").Length / 1000 / 1024 + " Megabytes");
            Console.ForegroundColor = ConsoleColor.Red;
            // Subtracts the two already-truncated values, so a 9,000,000-byte catalog (8) and a
            // 2,000,000-byte output (1) print 7.
            Console.WriteLine("=> " + (new FileInfo(fname).Length / 1000 / 1024 - new FileInfo("./lrdashboard.db").Length / 1000 / 1024) + " Megabytes Difference");
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("");

            Console.WriteLine("###########################");
            Console.WriteLine("Finished!");
            Console.WriteLine("Press Any Key To Close");
            Console.WriteLine("###########################");

            Console.ReadKey();
        }
    }
}

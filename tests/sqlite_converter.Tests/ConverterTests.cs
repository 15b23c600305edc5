/*
 * Runs the Queries converter end to end against small SQLite catalogs. Each test builds a catalog
 * with its own rows, creates the target tables and indexes, copies the four catalog tables, then
 * checks the result with single-value SQL queries. One test checks joined values, the index count
 * and stored value types. The other captures console output to check that a refused row is
 * reported and later rows still load.
 */
using System;
using System.IO;

using System.Data.SQLite;
using Xunit;

namespace LRDashboard_Converter.Tests
{
    public class ConverterTests
    {
        /// <summary>
        /// Catalog schema; most columns have no declared type, so SQLite stores each inserted value
        /// with its own type, which the typeof checks depend on.
        /// </summary>
        const string Tables = @"
            CREATE TABLE Adobe_images (id_local INTEGER PRIMARY KEY, id_global UNIQUE NOT NULL, captureTime, fileFormat);
            CREATE TABLE AgHarvestedExifMetadata (id_local INTEGER PRIMARY KEY, image INTEGER, aperture, cameraModelRef INTEGER, isoSpeedRating, lensRef INTEGER);
            CREATE TABLE AgInternedExifLens (id_local INTEGER PRIMARY KEY, searchIndex, value);
            CREATE TABLE AgInternedExifCameraModel (id_local INTEGER PRIMARY KEY, searchIndex, value);";

        // Writes a catalog into a new temporary folder and joins the Queries as Program.Main does;
        // returns the opened target database.
        static SQLiteConnection Convert(string catalogRows)
        {
            // A random folder name gives each Convert call its own catalog and target files.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string fname = Path.Combine(dir, "test.lrcat");
            // The using block closes the catalog before the converter reads it.
            using (SQLiteConnection catalog = new SQLiteConnection("Data Source=" + fname))
            {
                catalog.Open();
                // The schema and the caller's rows run together in one command, so rows may also
                // drop or replace tables first.
                new SQLiteCommand(Tables + catalogRows, catalog).ExecuteNonQuery();
            }

            string target = Path.Combine(dir, "lrdashboard.db");
            SQLiteConnection.CreateFile(target);
            SQLiteConnection db = new SQLiteConnection("Data Source=" + target + ";Version=3;");
            db.Open();

            // Tables are created first and indexes next, before any rows are copied.
            Queries q = new Queries();
            q.create_Adobe_images(db);
            q.create_Exif(db);
            q.create_CameraExif(db);
            q.create_LensExif(db);
            q.create_Indexes(db);

            SQLiteConnection source = new SQLiteConnection("Data Source=" + fname);
            q.extractAndLoad(source, db, "Adobe_images");
            q.extractAndLoad(source, db, "AgHarvestedExifMetadata");
            q.extractAndLoad(source, db, "AgInternedExifLens");
            q.extractAndLoad(source, db, "AgInternedExifCameraModel");
            return db;
        }

        static string Scalar(SQLiteConnection db, string sql)
        {
            // Returns the first column of the first row as text; each query here is written to
            // yield exactly one value.
            return new SQLiteCommand(sql, db).ExecuteScalar().ToString();
        }

        [Fact]
        public void ConvertsTheCatalogTablesWithTheirIndexes()
        {
            using (SQLiteConnection db = Convert(@"
                INSERT INTO Adobe_images VALUES (1, 'A1', '2020-05-01T10:00:00', 'RAW'), (2, 'A2', '2021-06-02T11:00:00', 'JPG'), (3, 'A3', NULL, x'00ff');
                INSERT INTO AgHarvestedExifMetadata VALUES (10, 1, 2.8, 30, 100, 20), (11, 2, 5.6, 31, 400, 21);
                INSERT INTO AgInternedExifLens VALUES (20, 'ef50', 'EF50mm f/1.8'), (21, 'ef85', 'EF85mm f/1.4');
                INSERT INTO AgInternedExifCameraModel VALUES (30, 'r5', 'Canon EOS R5'), (31, 'z6', 'Nikon Z 6');"))
            {
                // Row 11 points to image 2, lens 21 and camera model 31, so the join gives that
                // image's capture time, the 85mm lens, the Z 6 and ISO 400.
                Assert.Equal("2021-06-02T11:00:00|EF85mm f/1.4|Nikon Z 6|400", Scalar(db, @"
                    SELECT i.captureTime || '|' || l.value || '|' || c.value || '|' || e.isoSpeedRating
                    FROM AgHarvestedExifMetadata e JOIN Adobe_images i ON i.id_local = e.image
                    JOIN AgInternedExifLens l ON l.id_local = e.lensRef
                    JOIN AgInternedExifCameraModel c ON c.id_local = e.cameraModelRef WHERE e.id_local = 11"));
                Assert.Equal("2", Scalar(db, "SELECT count(*) FROM AgHarvestedExifMetadata e JOIN Adobe_images i ON i.id_local = e.image"));
                // Counts the indexes whose names start with index_, which is the naming the index
                // step is expected to use.
                Assert.Equal("8", Scalar(db, "SELECT count(*) FROM sqlite_master WHERE type = 'index' AND name LIKE 'index_%'"));
                // NULLs, numbers and blobs keep their types
                Assert.Equal("null|blob|00FF", Scalar(db, "SELECT typeof(captureTime) || '|' || typeof(fileFormat) || '|' || hex(fileFormat) FROM Adobe_images WHERE id_local = 3"));
                // 2.8 must stay real and 100 integer, not turn into text.
                Assert.Equal("real|integer", Scalar(db, "SELECT typeof(aperture) || '|' || typeof(isoSpeedRating) FROM AgHarvestedExifMetadata WHERE id_local = 10"));
            }
        }

        [Fact]
        public void ReportsARefusedRowAndLoadsTheRowsAfterIt()
        {
            // Console output is redirected so the converter's message about the refused row can be
            // read afterwards.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // This catalog drops UNIQUE on id_global, so rows 1 and 2 can share A1, and the
                // target should refuse row 2.
                using (SQLiteConnection db = Convert(@"
                    DROP TABLE Adobe_images;
                    CREATE TABLE Adobe_images (id_local INTEGER PRIMARY KEY, id_global NOT NULL, captureTime);
                    INSERT INTO Adobe_images VALUES (1, 'A1', 't1'), (2, 'A1', 't2'), (3, 'A3', 't3'), (4, 'A4', 't4');"))
                {
                    // The ordered subquery makes group_concat list the loaded ids as 1,3,4.
                    Assert.Equal("1,3,4", Scalar(db, "SELECT group_concat(id_local) FROM (SELECT id_local FROM Adobe_images ORDER BY id_local)"));
                }
            }
            finally
            {
                // Restored in finally so a failing assertion still gives other tests the real
                // console.
                Console.SetOut(console);
            }
            Assert.Contains("UNIQUE constraint failed: Adobe_images.id_global", output.ToString());
        }
    }
}

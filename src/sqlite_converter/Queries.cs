/*
 * Creates the target schema and copies rows between two SQLite connections. Four methods each
 * create one table whose columns mirror the source table of the same name, and create_Indexes adds
 * secondary indexes on those tables. extractAndLoad reads every row of a named source table into
 * memory and then inserts the rows into the same-named target table inside one transaction. The
 * class holds no state, so the only required order is that a table exists in the target before
 * rows are loaded into it.
 */
using System;


using System.Collections.Generic;

using System.Data;
using System.Data.SQLite;

namespace LRDashboard_Converter
{
    class Queries
    {
        public void create_Adobe_images(SQLiteConnection db)
        {
            // Most columns have no declared type, which SQLite accepts, so values keep whatever
            // type the source stored. id_local INTEGER PRIMARY KEY aliases the rowid, and because
            // copied rows supply it explicitly, each row keeps its source id. Defaults apply only
            // to columns the source table lacks, since inserts list just the source's columns.
            SQLiteCommand cmd = new SQLiteCommand(@"CREATE TABLE Adobe_images(
              id_local INTEGER PRIMARY KEY,
              id_global UNIQUE NOT NULL,
              aspectRatioCache NOT NULL DEFAULT - 1,
              bitDepth NOT NULL DEFAULT 0,
              captureTime,
              colorChannels NOT NULL DEFAULT 0,
              colorLabels NOT NULL DEFAULT '',
              colorMode NOT NULL DEFAULT - 1,
              copyCreationTime NOT NULL DEFAULT - 63113817600,
              copyName,
              copyReason,
              developSettingsIDCache,
              fileFormat NOT NULL DEFAULT 'unset',
              fileHeight,
              fileWidth,
              hasMissingSidecars INTEGER,
              masterImage INTEGER,
              orientation,
              originalCaptureTime,
              originalRootEntity INTEGER,
              panningDistanceH,
              panningDistanceV,
              pick NOT NULL DEFAULT 0,
              positionInFolder NOT NULL DEFAULT 'z',
              propertiesCache,
              pyramidIDCache,
              rating,
              rootFile INTEGER NOT NULL DEFAULT 0,
              sidecarStatus,
              touchCount NOT NULL DEFAULT 0,
              touchTime NOT NULL DEFAULT 0)", db);

            cmd.ExecuteNonQuery();
        }

        public void create_Exif(SQLiteConnection db)
        {
            // image, cameraModelRef and lensRef are plain INTEGER columns with no foreign-key
            // constraint.
            SQLiteCommand cmd = new SQLiteCommand(@"
              CREATE TABLE AgHarvestedExifMetadata (
              id_local INTEGER PRIMARY KEY,
              image INTEGER,
              aperture,
              cameraModelRef INTEGER,
              cameraSNRef INTEGER,
              dateDay,
              dateMonth,
              dateYear,
              flashFired INTEGER,
              focalLength,
              gpsLatitude,
              gpsLongitude,
              gpsSequence NOT NULL DEFAULT 0,
              hasGPS INTEGER,
              isoSpeedRating,
              lensRef INTEGER,
              shutterSpeed)", db);

            cmd.ExecuteNonQuery();
        }

        public void create_LensExif(SQLiteConnection db)
        {
            SQLiteCommand cmd = new SQLiteCommand(@"
              CREATE TABLE AgInternedExifLens(
              id_local INTEGER PRIMARY KEY,
              searchIndex,
              value)", db);

            cmd.ExecuteNonQuery();
        }

        public void create_CameraExif(SQLiteConnection db)
        {
            SQLiteCommand cmd = new SQLiteCommand(@"
              CREATE TABLE AgInternedExifCameraModel (
              id_local INTEGER PRIMARY KEY,
              searchIndex,
              value)", db);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Every statement uses plain CREATE INDEX, so calling this a second time on the same file
        /// throws at the first index.
        /// </summary>
        public void create_Indexes(SQLiteConnection db)
        {
            // Lens
            SQLiteCommand cmd = new SQLiteCommand(@"CREATE INDEX index_AgInternedExifLens_searchIndex ON AgInternedExifLens( searchIndex )", db);
            cmd.ExecuteNonQuery();

            cmd = new SQLiteCommand(@"CREATE INDEX index_AgInternedExifLens_value ON AgInternedExifLens( value )", db);
            cmd.ExecuteNonQuery();

            // Camera
            cmd = new SQLiteCommand(@"CREATE INDEX index_AgInternedExifCameraModel_value ON AgInternedExifCameraModel( value )", db);
            cmd.ExecuteNonQuery();

            // Exif
            cmd = new SQLiteCommand(@"CREATE INDEX index_AgHarvestedExifMetadata_aperture ON AgHarvestedExifMetadata( aperture )", db);
            cmd.ExecuteNonQuery();

            cmd = new SQLiteCommand(@"CREATE INDEX index_Adobe_images_captureTime ON Adobe_images( captureTime )", db);
            cmd.ExecuteNonQuery();

            cmd = new SQLiteCommand(@"CREATE INDEX index_AgHarvestedExifMetadata_isoSpeedRating ON AgHarvestedExifMetadata( isoSpeedRating )", db);
            cmd.ExecuteNonQuery();

            cmd = new SQLiteCommand(@"CREATE INDEX index_AgHarvestedExifMetadata_lensRef ON AgHarvestedExifMetadata( lensRef )", db);
            cmd.ExecuteNonQuery();

            cmd = new SQLiteCommand(@"CREATE INDEX index_AgHarvestedExifMetadata_shutterSpeed ON AgHarvestedExifMetadata( shutterSpeed )", db);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Column names come from the source result set, so every source column must exist in the
        /// target table. A row whose insert fails is printed and skipped, and the remaining rows
        /// are still committed.
        /// </summary>
        public void extractAndLoad(SQLiteConnection sourceDb, SQLiteConnection targetDb, string table)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(sourceDb))
            {
                // The connection must be closed on entry, because opening an already-open
                // connection throws; it is closed again at the end so the next call can reopen it.
                sourceDb.Open();
                // The table name is concatenated into the SQL, so it must be a valid identifier;
                // callers pass fixed names.
                cmd.CommandText = "SELECT * FROM " + table;

                // gotta do some magic to get the columns so we can do them again later
                List<string> columns = new List<string>();
                List<List<object>> records = new List<List<object>>();

                using (SQLiteDataReader rdr = cmd.ExecuteReader())
                {
                    // get cols
                    for (int i = 0; i < rdr.FieldCount; i++)
                    {
                        columns.Add(rdr.GetName(i));
                    }

                    // Built once and reused for every row; for example, columns id_local,
                    // searchIndex and value give "id_local,searchIndex,value".
                    string colString = string.Join(",", columns.ToArray());

                    // get all the records
                    while (rdr.Read())
                    {
                        List<object> rowData = new List<object>();

                        for (int i = 0; i < rdr.FieldCount; i++)
                        {
                            // GetValue returns DBNull.Value for SQL NULL, which AddWithValue later
                            // binds back as NULL.
                            rowData.Add(rdr.GetValue(i));
                        }

                        records.Add(rowData);
                    }

                    Console.WriteLine("=> Extracting " + records.Count.ToString() + " Records");

                    using (SQLiteCommand data = new SQLiteCommand(targetDb))
                    {
                        // One transaction covers the whole table, so SQLite writes all the inserts
                        // in a single commit instead of one per row.
                        using (SQLiteTransaction tnx = targetDb.BeginTransaction())
                        {

                            for (int i = 0; i < records.Count; i++)
                            {
                                try
                                {
                                    // first comma seperate column list from above
                                    // then use it to format the insering rows
                                    data.Parameters.Clear();
                                    // Parameters are cleared and rebuilt for each row on the one
                                    // reused command; for three columns the names are @p0, @p1 and
                                    // @p2, which match colString by position.
                                    List<string> paramNames = new List<string>();
                                    for (int j = 0; j < records[i].Count; j++)
                                    {
                                        paramNames.Add("@p" + j);
                                        data.Parameters.AddWithValue("@p" + j, records[i][j]);
                                    }
                                    string vals = string.Join(",", paramNames.ToArray());

                                    // Create our query data
                                    string qry = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", table, colString, vals);

                                    // For AgInternedExifLens with three columns, the query becomes
                                    // INSERT INTO AgInternedExifLens (id_local,searchIndex,value)
                                    // VALUES (@p0,@p1,@p2).
                                    data.CommandText = qry;
                                    data.ExecuteNonQuery();

                                }
                                catch (Exception e)
                                {
                                    // A failing row, such as one with a duplicate id_local or a
                                    // source column missing from the target, is reported by its
                                    // message only, and the loop moves on to the next row.
                                    Console.WriteLine(e.Message);
                                    data.CommandText = null;
                                }
                            }
                            // Commit runs even after failed rows, so only the rows whose inserts
                            // succeeded are stored.
                            tnx.Commit();
                            Console.ForegroundColor = ConsoleColor.Green;
                            Console.WriteLine("=> Done");
                            Console.ForegroundColor = ConsoleColor.Gray;
                        }
                    }
                }

                sourceDb.Close();
            }
        }
    }
}

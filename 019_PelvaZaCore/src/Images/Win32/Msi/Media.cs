/*
 * Reads every row of an MSI database's Media table into a list of MediaEntry objects once, at
 * construction. Later lookups and enumeration use that cached list. GetMediaForSequenceNumber
 * returns the first entry whose LastSequence reaches a given sequence number, so the answer
 * depends on the order in which rows were fetched. ChangeLastSequence updates the database row
 * first and then the cached entry, keeping the two in step.
 */
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;

namespace PelvaZa.Core.Images.Win32.Msi
{
    public class Media : IEnumerable<MediaEntry>
    {
        #region Member Variables

        private Database _db;
        private List<MediaEntry> _lMedia;

        #endregion

        #region Constructors

        public Media(Database db)
        {
            _db = db;

            // The list is created before the query, so a failed query still leaves a usable,
            // possibly empty collection.
            _lMedia = new List<MediaEntry>();
            try
            {
                using (View view = new View(_db, "SELECT `DiskId`, `LastSequence`, `DiskPrompt`, `Cabinet`, `VolumeLabel` FROM `Media`"))
                {
                    view.Execute();

                    while (view.Fetch())
                    {
                        // Record fields are 1-based and follow the SELECT column order: DiskId,
                        // LastSequence, DiskPrompt, Cabinet, VolumeLabel.
                        MediaEntry m = new MediaEntry(view.Record.GetInt(1), view.Record.GetInt(2),
                            view.Record.GetString(3), view.Record.GetString(4), view.Record.GetString(5));
                        _lMedia.Add(m);
                    }
                }
            }
            catch (MsiException msiex)
            {
                // An MsiException is only traced, and the object keeps whatever rows were read
                // before the failure.
                System.Diagnostics.Trace.WriteLine(msiex.Message);
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// With entries ordered LastSequence 10 then 25, sequence 7 returns the first entry, 18
        /// returns the second, and 30 returns null.
        /// </summary>
        public MediaEntry GetMediaForSequenceNumber(int iSeq)
        {
            for (int i = 0; i < _lMedia.Count; i++)
            {
                if (iSeq <= _lMedia[i].LastSequence)
                {
                    return _lMedia[i];
                }
            }

            return null;
        }

        public void ChangeLastSequence(MediaEntry m, int iLastSequence)
        {
            // The two ? markers are bound by position from the record: the new LastSequence first,
            // then the DiskId.
            using (View view = new View(_db, "UPDATE `Media` SET `Media`.`LastSequence` = ? WHERE `Media`.`DiskId` = ?"))
            {
                using (Record r = new Record(2))
                {
                    r.SetInt(1, iLastSequence);
                    r.SetInt(2, m.DiskId);
                    view.Execute(r);
                }
            }

            // The cached entry changes only after Execute returns, so a throwing update leaves it
            // untouched.
            m.LastSequence = iLastSequence;
        }

        #endregion

        #region Properties

        public int Count
        {
            get { return _lMedia.Count; }
        }

        /// <summary>
        /// Indexes by position in the loaded list, and an out-of-range position throws.
        /// </summary>
        public MediaEntry this[int iSeq]
        {
            get { return _lMedia[iSeq]; }
        }

        #endregion

        #region IEnumerable Members

        public IEnumerator<MediaEntry> GetEnumerator()
        {
            return _lMedia.GetEnumerator();
        }

        #endregion

        #region IEnumerable Member

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _lMedia.GetEnumerator();
        }

        #endregion
    }


    public class MediaEntry
    {
        #region Member Variables

        public int DiskId;
        public int LastSequence;
        public string DiskPrompt;
        public string Cabinet;
        public string VolumeLabel;

        #endregion

        #region Constructors

        public MediaEntry(int iDiskId, int iLastSequence, string sDiskPrompt, string sCabinet, string sVolumeLabel)
        {
            DiskId = iDiskId;
            LastSequence = iLastSequence;
            DiskPrompt = sDiskPrompt;
            Cabinet = sCabinet;
            VolumeLabel = sVolumeLabel;
        }

        #endregion
    }
}

/*
 * Gathers the parsed NMEA sentences of one epoch for later reading. Each Add stores a sentence and
 * records a receive time. Kinds that occur once per epoch fill a single slot, where a later
 * sentence replaces an earlier one. GNS, GSA, GSV and unrecognised sentences are appended to
 * lists. Combine merges a newer set into this one, and AllStrings reads back the raw text of every
 * stored sentence, skipping empty slots. Clear resets every slot, list and time so the set can be
 * reused for the next epoch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARRINIX.Nmea
{
    /// <summary>
    /// The sentences of one epoch (one time stamp).
    /// </summary>
    public class NmeaStringSet
    {
        /// <summary>
        /// No Add method sets this; it changes only by direct assignment, by Combine, or by Clear.
        /// </summary>
        public DateTime? TimeStamp { get; set; }
        /// <summary>
        /// Touch sets this only while it is null, so it keeps the time of the first sentence added
        /// since the last Clear; later Adds leave it unchanged.
        /// </summary>
        public DateTime? ReceiveTime { get; set; }

        /// <summary>
        /// Single slots: a second Add of the same kind overwrites the first, so only the last such
        /// sentence of an epoch is kept.
        /// </summary>
        public NmeaStringGga Gga { get; private set; }
        public NmeaStringRmc Rmc { get; private set; }
        public NmeaStringGll Gll { get; private set; }
        public NmeaStringVtg Vtg { get; private set; }
        public NmeaStringGst Gst { get; private set; }
        public NmeaStringGbs Gbs { get; private set; }
        public NmeaStringRre Rre { get; private set; }
        public NmeaStringPjsi Pjsi { get; private set; }
        public NmeaStringJascD1 JascD1 { get; private set; }

        /// <summary>
        /// The lists are getter-only and never reassigned, only cleared and refilled, so a caller
        /// holding one of them sees later changes; each Add appends, duplicates included.
        /// </summary>
        public List<NmeaStringGns> Gns { get; } = new List<NmeaStringGns>();
        public List<NmeaStringGsa> Gsa { get; } = new List<NmeaStringGsa>();
        public List<NmeaStringGsv> Gsv { get; } = new List<NmeaStringGsv>();
        public List<NmeaString> Other { get; } = new List<NmeaString>();

        /// <summary>
        /// The raw sentences of the set.
        /// </summary>
        public IEnumerable<string> AllStrings =>
            new NmeaString[] { Gga, Rmc, Gll, Vtg, Gst, Gbs, Rre, Pjsi, JascD1 }
                .Concat(Gns).Concat(Gsa).Concat(Gsv).Concat(Other)
                .Where(s => s != null)
                .Select(s => s.RawString)
                .ToList();

        /// <summary>
        /// The overload is picked by the static type of the argument; every Add stores first and
        /// then calls Touch.
        /// </summary>
        public void Add(NmeaStringGga gga, DateTime receiveTime) { Gga = gga; Touch(receiveTime); }
        public void Add(NmeaStringRmc rmc, DateTime receiveTime) { Rmc = rmc; Touch(receiveTime); }
        public void Add(NmeaStringGll gll, DateTime receiveTime) { Gll = gll; Touch(receiveTime); }
        public void Add(NmeaStringVtg vtg, DateTime receiveTime) { Vtg = vtg; Touch(receiveTime); }
        public void Add(NmeaStringGst gst, DateTime receiveTime) { Gst = gst; Touch(receiveTime); }
        public void Add(NmeaStringGbs gbs, DateTime receiveTime) { Gbs = gbs; Touch(receiveTime); }
        public void Add(NmeaStringRre rre, DateTime receiveTime) { Rre = rre; Touch(receiveTime); }
        public void Add(NmeaStringPjsi pjsi, DateTime receiveTime) { Pjsi = pjsi; Touch(receiveTime); }
        public void Add(NmeaStringJascD1 d1, DateTime receiveTime) { JascD1 = d1; Touch(receiveTime); }
        public void Add(NmeaStringGns gns, DateTime receiveTime) { Gns.Add(gns); Touch(receiveTime); }
        /// <summary>
        /// Appended rather than replaced, because one epoch can carry several of these sentences.
        /// </summary>
        public void AddGsa(NmeaStringGsa gsa, DateTime receiveTime) { Gsa.Add(gsa); Touch(receiveTime); }
        public void AddGsv(NmeaStringGsv gsv, DateTime receiveTime) { Gsv.Add(gsv); Touch(receiveTime); }
        public void AddOther(NmeaString other, DateTime receiveTime) { Other.Add(other); Touch(receiveTime); }

        /// <summary>
        /// Drops every sentence and the time stamps.
        /// </summary>
        public void Clear()
        {
            Gga = null;
            Rmc = null;
            Gll = null;
            Vtg = null;
            Gst = null;
            Gbs = null;
            Rre = null;
            Pjsi = null;
            JascD1 = null;
            Gns.Clear();
            Gsa.Clear();
            Gsv.Clear();
            Other.Clear();
            // Resetting ReceiveTime lets the next Touch record the first sentence of the next
            // epoch.
            TimeStamp = null;
            ReceiveTime = null;
        }

        /// <summary>
        /// Takes the times and the position sentences of <paramref name="other"/>; the accuracy
        /// and satellite sentences are kept from earlier sets when <paramref name="other"/> has
        /// none, since receivers send those less often.
        /// </summary>
        public void Combine(NmeaStringSet other)
        {
            // Both times are copied even when the other set's are null.
            TimeStamp = other.TimeStamp;
            ReceiveTime = other.ReceiveTime;
            // Position sentences are copied as they are, null included, so a kind missing from the
            // other set is dropped here as well.
            Gga = other.Gga;
            Rmc = other.Rmc;
            Gll = other.Gll;
            Vtg = other.Vtg;
            Pjsi = other.Pjsi;
            JascD1 = other.JascD1;
            // The ?? keeps the older sentence when the other set has none; e.g. a GST sent only
            // every fifth epoch stays available in the four epochs between.
            Gst = other.Gst ?? Gst;
            Gbs = other.Gbs ?? Gbs;
            Rre = other.Rre ?? Rre;
            // GNS and Other are replaced even by an empty list; GSA and GSV are replaced only when
            // the other set has at least one.
            Replace(Gns, other.Gns, true);
            Replace(Gsa, other.Gsa, false);
            Replace(Gsv, other.Gsv, false);
            Replace(Other, other.Other, true);
        }

        /// <summary>
        /// Copies the elements into this set's own list instead of sharing the list object, so
        /// later Adds to the other set do not reach this one.
        /// </summary>
        private static void Replace<T>(List<T> mine, List<T> theirs, bool always)
        {
            if (always || theirs.Count > 0)
            {
                mine.Clear();
                mine.AddRange(theirs);
            }
        }

        private void Touch(DateTime receiveTime)
        {
            if (ReceiveTime == null)
            {
                ReceiveTime = receiveTime;
            }
        }
    }
}

/*
 * Defines the protobuf-net contracts for a subtitled video: an account holds videos, a video holds
 * timed subtitle entries plus key/value attachments, and each entry holds one content item per
 * language key. Child lists start out null and are created on the first Add or indexer set, so
 * readers check for null before iterating. Language keys on an entry are matched against the
 * video's LangFrom and LangTo strings when the text for a time is looked up. The integer
 * ProtoMember tags fix the wire layout, so changing a tag breaks reading data saved earlier.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Weldania.Video.Subtitles.Serialize
{
    /// <summary>
    /// Generic key/value record; the code here uses only Key and Text, while Value carries a
    /// number.
    /// </summary>
    [ProtoContract]
    public class Attachment
    {
        [ProtoMember(1)]
        public string Key { get; set; }

        [ProtoMember(2)]
        public string Text { get; set; }

        [ProtoMember(3)]
        public double Value { get; set; }
    }

    /// <summary>
    /// Text of one subtitle entry in one language, found through Key, which Append sets to the
    /// language string.
    /// </summary>
    [ProtoContract]
    public class SubtitleContentData
    {
        [ProtoMember(1)]
        public string Id { get; set; }

        [ProtoMember(2)]
        public string Key { get; set; }

        [ProtoMember(3)]
        public string Value { get; set; }

        [ProtoMember(4)]
        public int MaskColor { get; set; }

        [ProtoMember(5)]
        public string Note { get; set; }

        /// <summary>
        /// Group format writes each child between start and end group tags instead of behind a
        /// length prefix. Every nested list here uses it, and each type reuses tag 31 for its
        /// attachments.
        /// </summary>
        [ProtoMember(31, DataFormat = DataFormat.Group)]
        public List<Attachment> Attachments { get; set; }

        public void Add(Attachment item)
        {
            if (Attachments == null)
            {
                Attachments = new List<Attachment>();
            }
            Attachments.Add(item);
        }
    }

    /// <summary>
    /// One timed subtitle entry; ordering by Start lets VideoData.Sort arrange entries by time.
    /// </summary>
    [ProtoContract]
    public class SubtitleData : IComparable<SubtitleData>
    {
        [ProtoMember(1)]
        public string Id { get; set; }

        [ProtoMember(2)]
        public double Start { get; set; }

        [ProtoMember(3)]
        public double End { get; set; }

        [ProtoMember(4)]
        public int MaskColor { get; set; }

        [ProtoMember(5)]
        public string Note { get; set; }

        /// <summary>
        /// Derived and not serialized; it is negative if End comes before Start, since nothing here
        /// enforces the order.
        /// </summary>
        public double Duration { get { return End - Start; } }

        [ProtoMember(21, DataFormat = DataFormat.Group)]
        public List<SubtitleContentData> Contents { get; set; }

        [ProtoMember(31, DataFormat = DataFormat.Group)]
        public List<Attachment> Attachments { get; set; }

        public void Add(SubtitleContentData item)
        {
            if (Contents == null)
            {
                Contents = new List<SubtitleContentData>();
            }
            Contents.Add(item);
        }

        public void Add(Attachment item)
        {
            if (Attachments == null)
            {
                Attachments = new List<Attachment>();
            }
            Attachments.Add(item);
        }

        /// <summary>
        /// Adds text for a language, creating the content item on first use and joining later
        /// pieces with one space. For example, Append("EN","Hello") then Append("EN","world")
        /// leaves "Hello world". Null or empty pieces are ignored and create no item.
        /// </summary>
        public void Append(string lang, string sub)
        {
            if (string.IsNullOrEmpty(sub))
                return;

            var content = this[lang];
            if (content == null)
            {
                content = new SubtitleContentData();
                content.Value = string.Empty;
                content.Key = lang;
                this[lang] = content;
            }

            if (string.IsNullOrEmpty(content.Value))
                content.Value = sub;
            else
                content.Value = content.Value + " " + sub;
        }

        /// <summary>
        /// Compares by Start alone, and List.Sort is unstable, so entries with equal starts keep no
        /// guaranteed relative order.
        /// </summary>
        public int CompareTo(SubtitleData other)
        {
            return Start.CompareTo(other.Start);
        }

        /// <summary>
        /// Looks up content by exact, case-sensitive language key; the getter returns the first
        /// match, or null when nothing matches or Contents is null.
        /// </summary>
        public SubtitleContentData this[string lang]
        {
            get
            {
                if (Contents == null)
                    return null;

                foreach (var item in Contents)
                {
                    if (item.Key == lang)
                    {
                        return item;
                    }
                }
                return null;
            }

            // Setting removes the first item with that key and appends the new one at the end, so
            // list order changes. Setting null deletes the item, and setting null while Contents
            // is null leaves Contents null.
            set
            {
                if (Contents == null)
                {
                    if (value != null)
                    {
                        Contents = new List<SubtitleContentData>();
                        Contents.Add(value);
                    }
                    return;
                }

                SubtitleContentData curr = null;
                foreach (var item in Contents)
                {
                    if (item.Key == lang)
                    {
                        curr = item;
                        break;
                    }
                }

                if (curr != null)
                {
                    Contents.Remove(curr);
                }

                if (value != null)
                {
                    Contents.Add(value);
                }
            }
        }
    }

    /// <summary>
    /// Root record for one video: metadata, display settings, the subtitle list and attachments.
    /// </summary>
    [ProtoContract]
    public class VideoData
    {
        [ProtoMember(1)]
        public string ProtoVersion { get; set; }

        [ProtoMember(2)]
        public string Account { get; set; }

        [ProtoMember(3)]
        public string VideoId { get; set; }

        [ProtoMember(4)]
        public string VideoPath { get; set; }

        [ProtoMember(5)]
        public string LangFrom { get; set; }

        [ProtoMember(6)]
        public string LangTo { get; set; }

        [ProtoMember(7)]
        public string Title { get; set; }

        [ProtoMember(8)]
        public DateTime CreatedAt { get; set; }

        [ProtoMember(9)]
        public int Status { get; set; }

        [ProtoMember(10)]
        public bool HasHardSub { get; set; }

        [ProtoMember(11)]
        public string AudioHash { get; set; }

        [ProtoMember(12)]
        public double FontSize { get; set; }

        [ProtoMember(13)]
        public string FontFamily { get; set; }

        [ProtoMember(14)]
        public string Action { get; set; }

        /// <summary>
        /// IsRequired makes protobuf-net write FontColor even when it is 0; otherwise a 0 would be
        /// skipped, and reloading would keep the constructor's nonzero default.
        /// </summary>
        [ProtoMember(15, IsRequired = true)]
        public int FontColor { get; set; }

        [ProtoMember(16)]
        public string FontAlign { get; set; }

        [ProtoMember(17)]
        public string SubMode { get; set; }

        [ProtoMember(18)]
        public string VideoFileName { get; set; }

        [ProtoMember(19)]
        public string FileHash { get; set; }

        [ProtoMember(21, DataFormat = DataFormat.Group)]
        public List<SubtitleData> Subtitles { get; set; }

        [ProtoMember(31, DataFormat = DataFormat.Group)]
        public List<Attachment> Attachments { get; set; }

        [ProtoMember(80)]
        public bool EnableGlobalSubSetting { get; set; }

        [ProtoMember(90)]
        public string AppName { get; set; }

        [ProtoMember(100)]
        public bool IsOnlineVideo { get; set; }

        public VideoData()
        {
            FontColor = 0xffffff;
        }

        /// <summary>
        /// True only when the HasSub attachment text is exactly "True", the form bool.ToString()
        /// produces; any other casing or value counts as false.
        /// </summary>
        public bool ContainSub
        {
            get
            {
                return GetAttach("HasSub") == "True";
            }
        }

        /// <summary>
        /// Returns a fixed label only when ContainSub is true, otherwise null.
        /// </summary>
        public string DownloadSubStr
        {
            get
            {
                if (!ContainSub)
                    return null;
                else
                    return "下载字幕";
            }
        }

        public void Add(Attachment item)
        {
            if (Attachments == null)
            {
                Attachments = new List<Attachment>();
            }
            Attachments.Add(item);
        }

        public void Add(SubtitleData item)
        {
            if (this.Subtitles == null)
            {
                this.Subtitles = new List<SubtitleData>();
            }
            this.Subtitles.Add(item);
        }

        /// <summary>
        /// Linear search by Id that returns the first match; Add does not check ids for uniqueness.
        /// </summary>
        public SubtitleData Find(string subtitleId)
        {
            if (this.Subtitles == null)
            {
                return null;
            }
            foreach (var item in this.Subtitles)
            {
                if (item.Id == subtitleId)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first entry in list order whose inclusive range covers time, so the result
        /// depends on list order, not on Start. With [0,2] listed before [2,4], time 2 returns the
        /// first entry.
        /// </summary>
        public SubtitleData Find(double time)
        {
            if (this.Subtitles == null)
            {
                return null;
            }
            for (var i = 0; i < this.Subtitles.Count; i++)
            {
                var item = this.Subtitles[i];
                if (item.Start <= time && item.End >= time)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds two-line text for a time from the LangFrom and LangTo contents, joined by
        /// Environment.NewLine. If either language is missing or empty, the whole result is null
        /// rather than a single line.
        /// </summary>
        public string FindSubText(double time)
        {
            var sd = Find(time);
            if (sd == null)
                return null;

            var src = sd[this.LangFrom];
            var dst = sd[this.LangTo];
            if (src != null && dst != null && !string.IsNullOrEmpty(src.Value) && !string.IsNullOrEmpty(dst.Value))
                return src.Value + Environment.NewLine + dst.Value;
            return null;
        }

        /// <summary>
        /// Matches both bounds by exact double equality, so values that went through arithmetic may
        /// not match even when they print the same.
        /// </summary>
        public SubtitleData Find(double start, double end)
        {
            if (this.Subtitles == null)
            {
                return null;
            }
            foreach (var item in this.Subtitles)
            {
                if (item.Start == start && item.End == end)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first entry that matches either the id or both exact times, whichever comes
        /// first in the list.
        /// </summary>
        public SubtitleData FindIdOrTime(string id, double start, double end)
        {
            if (this.Subtitles == null)
            {
                return null;
            }
            foreach (var item in this.Subtitles)
            {
                if (item.Id == id || (item.Start == start && item.End == end))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Removes only the first entry with that id and reports whether one was found.
        /// </summary>
        public bool Remove(string subtitleId)
        {
            var sd = Find(subtitleId);
            if (sd != null)
            {
                this.Subtitles.Remove(sd);
                return true;
            }
            return false;
        }

        public void Sort()
        {
            if (this.Subtitles != null)
                this.Subtitles.Sort();
        }

        /// <summary>
        /// Empties the list but keeps the same instance; a null list stays null.
        /// </summary>
        public void Clear()
        {
            if (this.Subtitles != null)
                this.Subtitles.Clear();
        }

        /// <summary>
        /// Looks up and replaces attachments by key under the same rules as SubtitleData's language
        /// indexer: the first match wins, setting moves the item to the end, and null deletes it.
        /// </summary>
        public Attachment this[string key]
        {
            get
            {
                if (Attachments == null)
                    return null;

                foreach (var item in Attachments)
                {
                    if (item.Key == key)
                    {
                        return item;
                    }
                }
                return null;
            }

            set
            {
                if (Attachments == null)
                {
                    if (value != null)
                    {
                        Attachments = new List<Attachment>();
                        Attachments.Add(value);
                    }
                    return;
                }

                Attachment curr = null;
                foreach (var item in Attachments)
                {
                    if (item.Key == key)
                    {
                        curr = item;
                        break;
                    }
                }

                if (curr != null)
                {
                    Attachments.Remove(curr);
                }

                if (value != null)
                    Attachments.Add(value);
            }
        }

        public string GetAttach(string key)
        {
            var att = this[key];
            if (att == null)
                return null;
            else
                return att.Text;
        }

        /// <summary>
        /// Updates an existing attachment's Text in place, then assigns it back through the
        /// indexer, which removes it and re-adds it at the end of the list. A new key creates an
        /// attachment with Value left at 0.
        /// </summary>
        public void SetAttach(string key, string val)
        {
            var att = this[key];
            if (att == null)
            {
                att = new Attachment();
                att.Key = key;
            }
            att.Text = val;
            this[key] = att;
        }
    }

    /// <summary>
    /// The constructor gives Videos an empty list, so Add works right after construction, unlike
    /// the lazily created lists elsewhere.
    /// </summary>
    [ProtoContract]
    public class AccountData
    {
        [ProtoMember(21, DataFormat = DataFormat.Group)]
        public List<VideoData> Videos { get; set; }

        public AccountData()
        {
            Videos = new List<VideoData>();
        }
    }
}

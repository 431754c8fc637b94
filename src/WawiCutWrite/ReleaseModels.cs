/*
 * Plain data classes for release notes: a release row, the change rows that point to it through
 * releaseId, and a release subclass that carries its changes as a list. UpdateTab matches each
 * change to a release by comparing releaseId with id.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>
    /// Release-Model
    /// </summary>
    public class CyvinixRelease
    {
        /// <summary>
        /// With these sqlite-net attributes, id is the table key and the database fills it in on
        /// insert.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public DateTime date { get; set; }
        public string releaseNumber { get; set; }
        public bool upgradeNecessary { get; set; }
    }

    /// <summary>
    /// Change-Model
    /// </summary>
    public class CyvinixChange
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public int releaseId { get; set; }  // Foreign Key zu Release.id
        public string text { get; set; }
        public string title { get; set; }
        public bool fix { get; set; }
        public bool newFeature { get; set; }
        public bool change { get; set; }
        public DateTime date { get; set; }
    }

    /// <summary>
    /// Combined Release-Model with Changes
    /// </summary>
    public class CyvinixReleaseWithChanges : CyvinixRelease
    {
        public List<CyvinixChange> changes { get; set; }
    }
}

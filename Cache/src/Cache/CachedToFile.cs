/*
 * Describes one cached download as a row of the local LINQ to SQL table: the server name it was
 * fetched under, its byte size, when it was fetched and when it was last read. Each setter
 * compares the new value with the old one and, only when they differ, raises PropertyChanging
 * before the field is written and PropertyChanged after. A DataContext uses those events to learn
 * which rows to update on SubmitChanges. The unique index on ServerFName lets the table hold at
 * most one row per name.
 */
using System;
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using Microsoft.Phone.Data.Linq.Mapping;

namespace Cache
{
    /// <summary>
    /// Because the index is unique, inserting a second row with a name already stored fails at
    /// SubmitChanges rather than adding a duplicate.
    /// </summary>
    [Index(Columns = "ServerFName DESC", Name = "ServerFNameNniqueIndex", IsUnique = true)]
    [Table]
    public class CachedToFile : INotifyPropertyChanged, INotifyPropertyChanging
    {
        private int _ID;

        /// <summary>
        /// The database assigns the key on insert and AutoSync copies it back into the object then,
        /// so ID reads 0 until the row has been submitted.
        /// </summary>
        [Column(IsDbGenerated = true, IsPrimaryKey = true,
          DbType = "INT NOT NULL Identity", AutoSync = AutoSync.OnInsert, CanBeNull = false)]
        public int ID
        {
            get
            {
                return _ID;
            }
            set
            {
                // Setting the same value again raises no events, so an unchanged row is not marked
                // for update.
                if (_ID != value)
                {
                    NotifyPropertyChanging("ID");
                    _ID = value;
                    NotifyPropertyChanged("ID");
                }
            }
        }

        private string _ServerFName;

        [Column(CanBeNull = false)]
        public string ServerFName
        {
            get
            {
                return _ServerFName;
            }
            set
            {
                if (_ServerFName != value)
                {
                    NotifyPropertyChanging("ServerFName");
                    _ServerFName = value;
                    NotifyPropertyChanged("ServerFName");
                }
            }
        }

        private long _filesize;
        [Column(CanBeNull = false)]
        public long FileSize
        {
            get
            {
                return _filesize;
            }
            set
            {
                if (_filesize != value)
                {
                    NotifyPropertyChanging("FileSize");
                    _filesize = value;
                    NotifyPropertyChanged("FileSize");
                }
            }
        }

        public DateTime _dateRetrieved;

        [Column(CanBeNull = false)]
        public DateTime DateRetrieved
        {
            get
            {
                return _dateRetrieved;
            }
            set
            {
                if (_dateRetrieved != value)
                {
                    NotifyPropertyChanging("DateRetrieved");
                    _dateRetrieved = value;
                    NotifyPropertyChanged("DateRetrieved");
                }
            }
        }

        public DateTime _dateLastAccess;

        [Column(CanBeNull = false)]
        public DateTime DateLastAccess
        {
            get
            {
                return _dateLastAccess;
            }
            set
            {
                if (_dateLastAccess != value)
                {
                    NotifyPropertyChanging("DateLastAccess");
                    _dateLastAccess = value;
                    NotifyPropertyChanged("DateLastAccess");
                }
            }
        }

        /// <summary>
        /// Version column: the store changes it on each update and LINQ to SQL compares it when
        /// submitting, so an update made through a stale copy of the row is reported as a conflict.
        /// </summary>
        [Column(IsVersion = true)]
        private Binary _version;

        #region INotifyPropertyChanged Members
        #region Implementation of INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        // Used to notify that a property changed
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
        #region INotifyPropertyChanging Members
        #region Implementation of INotifyPropertyChanging
        public event PropertyChangingEventHandler PropertyChanging;
        private void NotifyPropertyChanging(string propertyName)
        {
            if (PropertyChanging != null)
                PropertyChanging(this, new PropertyChangingEventArgs(propertyName));
        }
        #endregion
        #endregion
        #endregion

    }
}

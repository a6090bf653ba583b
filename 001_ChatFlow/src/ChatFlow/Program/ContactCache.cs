using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace ChatFlow
{
    /// <summary>
    /// What ChatFlow remembers of one contact: the favourite star and the message counts.
    /// </summary>
    [Serializable]
    public class ContactCacheData
    {
        public long ID;
        public bool Star;
        public int RecvMessages;
        public int SentMessages;
    }

    /// <summary>
    /// The remembered contacts of one user, kept in the cache folder.
    /// </summary>
    public class ContactCache
    {
        private readonly string _path;
        private readonly List<ContactCacheData> _contacts = new List<ContactCacheData>();

        public ContactCache(long userId)
        {
            _path = System.IO.Path.Combine(Cache.Path, userId + ".contacts.xml");
            try
            {
                using (StreamReader reader = new StreamReader(_path))
                {
                    _contacts = (List<ContactCacheData>)new XmlSerializer(typeof(List<ContactCacheData>)).Deserialize(reader);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The data of this contact; new data is kept from then on.
        /// </summary>
        public ContactCacheData Find(long id)
        {
            ContactCacheData data = _contacts.FirstOrDefault(contact => contact.ID == id);
            if (data == null)
            {
                data = new ContactCacheData { ID = id };
                _contacts.Add(data);
            }
            return data;
        }

        public void Save()
        {
            try
            {
                using (StreamWriter writer = new StreamWriter(_path))
                {
                    new XmlSerializer(typeof(List<ContactCacheData>)).Serialize(writer, _contacts);
                }
            }
            catch
            {
            }
        }
    }
}

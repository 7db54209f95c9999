// Stand-in for the host program's SDK, which no registry serves: only the types and members that
// the plug-in calls, plus what the stand-in host (Host.cs) needs to make contacts, opportunities
// and histories. It holds them for real in memory; it is not the host's SDK.
using System;
using System.Collections.Generic;
using System.Linq;
using Act.Framework;
using Act.Framework.Contacts;
using Act.Framework.Histories;
using Act.Framework.Opportunities;
using Act.Shared.Collections;

namespace Act.Shared.Collections
{
    /// <summary>
    /// An ordering a caller may ask for; the plug-in passes null, and the stand-in keeps the order
    /// in which contacts were added.
    /// </summary>
    public class SortCriteria
    {
    }
}

namespace Act.UI
{
    public interface IPlugin
    {
        void OnLoad(ActApplication actApp);
        void OnUnLoad();
    }

    public class ActApplication
    {
        public ActFramework ActFramework { get; } = new ActFramework();

        public event EventHandler AfterLogon;

        public void Logon()
        {
            AfterLogon?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Act.Framework
{
    public class ActFramework
    {
        public HistoryManager Histories { get; } = new HistoryManager();
        public ContactManager Contacts { get; } = new ContactManager();
    }
}

namespace Act.Framework.Contacts
{
    public class Contact
    {
        public Contact(string fullName)
        {
            FullName = fullName;
        }
        public Guid ID { get; } = Guid.NewGuid();
        public string FullName { get; }
    }

    public class ContactList : List<Contact>
    {
        public ContactList(IEnumerable<Contact> contacts) : base(contacts)
        {
        }
    }

    public class ContactManager
    {
        private readonly List<Contact> contacts = new List<Contact>();

        /// <summary>
        /// Returns the contact with this name, creating it the first time the name is used.
        /// </summary>
        public Contact GetContact(string fullName)
        {
            Contact contact = contacts.FirstOrDefault(c => c.FullName == fullName);
            if (contact == null)
            {
                contact = new Contact(fullName);
                contacts.Add(contact);
            }
            return contact;
        }

        public ContactList GetContactsByID(SortCriteria sortCriteria, Guid[] ids)
        {
            return new ContactList(ids.Select(id => contacts.First(c => c.ID == id)));
        }
    }
}

namespace Act.Framework.Opportunities
{
    public class Opportunity
    {
        private readonly string name;
        private readonly ContactList contacts;

        public Opportunity(string name, ContactList contacts)
        {
            this.name = name;
            this.contacts = contacts;
        }

        public ContactList GetContacts(SortCriteria sortCriteria)
        {
            return contacts;
        }

        public override string ToString()
        {
            return name;
        }
    }

    public class OpportunityList : List<Opportunity>
    {
        public OpportunityList(IEnumerable<Opportunity> opportunities) : base(opportunities)
        {
        }
    }
}

namespace Act.Framework.Histories
{
    public class History
    {
        private readonly HistoryManager manager;

        internal History(HistoryManager manager, OpportunityList opportunities, ContactList contacts)
        {
            this.manager = manager;
            OpportunityList = opportunities;
            ContactList = contacts;
        }
        public OpportunityList OpportunityList { get; }
        public ContactList ContactList { get; set; }

        /// <summary>
        /// Saves the history; the first save of a new history raises CreateHistoryComplete.
        /// </summary>
        public void Update()
        {
            manager.Save(this);
        }
    }

    public class HistoryManager
    {
        public delegate void CreateHistoryCompleteDelegate(History history);

        public event CreateHistoryCompleteDelegate CreateHistoryComplete;

        private readonly List<History> histories = new List<History>();

        public int Count => histories.Count;

        public History CreateHistory(OpportunityList opportunities, ContactList contacts)
        {
            return new History(this, opportunities, contacts);
        }

        internal void Save(History history)
        {
            if (histories.Contains(history))
                return;
            histories.Add(history);
            CreateHistoryComplete?.Invoke(history);
        }
    }
}

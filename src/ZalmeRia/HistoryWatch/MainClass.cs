using System;
using System.Collections.Generic;
using ZalmeRia.Utilities;
using Act.Shared.Collections;
using Act.UI;
using Act.Framework.Histories;
using Act.Framework.Opportunities;
using Act.Framework.Contacts;
using System.Linq;
using System.Windows.Forms;

namespace ZalmeRia.HistoryWatch
{
    public class MainClass : IPlugin
    {
        public MainClass()
        {
           logger = Logger.Instance;
        }
        private ActApplication actApplication;
        private Logger logger;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnLoad(ActApplication actApp)
        {
            actApplication = actApp;
            actApplication.AfterLogon += new EventHandler(OnAfterLogon);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnAfterLogon(object o, EventArgs v)
        {
            try
            {
                actApplication.ActFramework.Histories.CreateHistoryComplete -= new HistoryManager.CreateHistoryCompleteDelegate(OnCreateHistoryComplete);
                // Removing the handler before adding it keeps exactly one subscription, so a
                // second logon in the same session does not run OnCreateHistoryComplete twice for
                // each new history.
                actApplication.ActFramework.Histories.CreateHistoryComplete += new HistoryManager.CreateHistoryCompleteDelegate(OnCreateHistoryComplete);
            }
            catch (Exception exe)
            {
                MessageBox.Show(exe.ToString());
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnUnLoad()
        {
            logger.Dispose();
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnCreateHistoryComplete(History o)
        {
            ContactList oppContacts = null;
            ContactList histContacts = null;
            try
            {
                logger.Log("OpportunityHistory4Activities - Running - Fixing Histories if needed");
                OpportunityList tempOppList = (OpportunityList)o.OpportunityList;
                if (tempOppList == null)
                {
                    logger.Log("OpportunityList is null");
                    return;
                }
                foreach (Opportunity opps in tempOppList)
                {
                    logger.Log("Fixing Opportunity History for Opp = " + opps);
                    oppContacts = (ContactList)opps.GetContacts(null);
                    histContacts = (ContactList)o.ContactList;

                    if (oppContacts == null || oppContacts.Count == 0)
                    {
                        logger.Log("Opportunity has no contacts");
                        continue;
                    }

                    // The history already has contacts, so it is left as it is; only an empty or
                    // null list gets filled.
                    if (histContacts != null && histContacts.Count != 0)
                        continue;

                    // With several opportunities, histContacts is read again from o.ContactList
                    // each pass, so once one opportunity fills the list, the later ones skip at
                    // the check above and the first opportunity with contacts wins.
                    o.ContactList = oppContacts;
                }
                // Update runs once after the loop, and also when nothing was changed.
                o.Update();
            }
            catch (Exception exe)
            {
                // Errors are only logged and never rethrown, so a failed save does not interrupt
                // the history creation that raised the event.
                logger.Log(exe.Message, LogLevel.ERROR);
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private ContactList GetOppContactList(List<Contact> contactList)
        {
            try
            {
                List<Guid> contactIDList = new List<Guid>();
                Guid[] ContIDs = new Guid[0];

                foreach (Contact c in contactList)
                    contactIDList.Add(c.ID);

                ContIDs = contactIDList.ToArray();

                return actApplication.ActFramework.Contacts.GetContactsByID(null, ContIDs);
            }
            catch (Exception ex)
            {
                logger.Log(ex.Message, LogLevel.ERROR);
            }
            return null;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void TransferContactsFromOppToHistories(ContactList oppContacts, History o)
        {
            try
            {
                ContactList histContacts = (ContactList)o.ContactList;
                List<Contact> tempHisPosition = new List<Contact>();
                foreach (Contact c in histContacts)
                    tempHisPosition.Add(c);

                foreach (Contact c in oppContacts)
                {
                    // Contains uses Contact equality, which avoids adding a duplicate only when
                    // the same contact compares equal.
                    if (tempHisPosition.Contains(c))
                        continue;

                    logger.Log("Adding contact to Opportunity History - " + c.FullName);
                    tempHisPosition.Add(c);
                }

                // The merged list is reloaded by ID so that it can be assigned to o.ContactList as
                // a ContactList.
                ContactList returnList = GetOppContactList(tempHisPosition);
                o.ContactList = returnList;
                o.Update();
                logger.Log("Updating Opp History - Passed");
            }
            catch (Exception ex)
            {
                logger.Log("Updating Opp History - Failed -" + ex.Message, LogLevel.ERROR);
            }
        }
    }
}

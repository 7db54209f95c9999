/*
 * An Act! plugin that gives each newly created history the contacts of an opportunity linked to
 * it, but only when the history has no contacts of its own. OnLoad waits for logon, and
 * OnAfterLogon then subscribes OnCreateHistoryComplete to the history manager's completion event.
 * That handler walks the history's opportunities, assigns contact lists and saves the history.
 * GetOppContactList reloads contacts by their IDs, and TransferContactsFromOppToHistories merges
 * the opportunity contacts into the history's existing ones.
 */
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
            // The application is kept because the history event handler is only reachable through
            // ActFramework after logon.
            actApplication = actApp;
            actApplication.AfterLogon += new EventHandler(OnAfterLogon);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnAfterLogon(object sender, EventArgs e)
        {
            try
            {
                // Removing the handler before adding it keeps a single subscription if AfterLogon
                // fires more than once, so one history is not processed twice.
                actApplication.ActFramework.Histories.CreateHistoryComplete -= new HistoryManager.CreateHistoryCompleteDelegate(OnCreateHistoryComplete);
                actApplication.ActFramework.Histories.CreateHistoryComplete += new HistoryManager.CreateHistoryCompleteDelegate(OnCreateHistoryComplete);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnUnLoad()
        {
            // Releases the logger that the constructor took from Logger.Instance.
            logger.Dispose();
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnCreateHistoryComplete(History history)
        {
            ContactList oppContacts = null;
            ContactList histContacts = null;
            try
            {
                logger.Log("OpportunityHistory4Activities - Running - Fixing Histories if needed");
                OpportunityList tempOppList = (OpportunityList)history.OpportunityList;
                // A null list ends the handler before history.Update(), but an empty list still
                // reaches the update.
                if (tempOppList == null)
                {
                    logger.Log("OpportunityList is null");
                    return;
                }
                foreach (Opportunity opp in tempOppList)
                {
                    logger.Log("Fixing Opportunity History for Opp = " + opp);
                    oppContacts = (ContactList)opp.GetContacts(null);
                    histContacts = (ContactList)history.ContactList;

                    // Opportunities without contacts have nothing to give, so they leave the
                    // history as it is.
                    if (oppContacts == null || oppContacts.Count == 0)
                    {
                        logger.Log("Opportunity has no contacts");
                        continue;
                    }

                    // A history that already has contacts is never overwritten.
                    if (histContacts != null && histContacts.Count != 0)
                        continue;

                    // With several opportunities, histContacts is read again from
                    // history.ContactList each pass, so once one opportunity fills the list, the
                    // later ones skip at the check above and the first opportunity with contacts
                    // wins.
                    history.ContactList = oppContacts;
                }
                // The save runs once, after every opportunity has been checked, and any failure is
                // only logged.
                history.Update();
            }
            catch (Exception ex)
            {
                logger.Log(ex.Message, LogLevel.ERROR);
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private ContactList GetOppContactList(List<Contact> contactList)
        {
            try
            {
                // The IDs keep the order of the merged list, so existing history contacts come
                // before the new ones.
                List<Guid> contactIDList = new List<Guid>();

                foreach (Contact c in contactList)
                    contactIDList.Add(c.ID);

                return actApplication.ActFramework.Contacts.GetContactsByID(null, contactIDList.ToArray());
            }
            catch (Exception ex)
            {
                logger.Log(ex.Message, LogLevel.ERROR);
            }
            return null;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void TransferContactsFromOppToHistories(ContactList oppContacts, History history)
        {
            try
            {
                ContactList histContacts = (ContactList)history.ContactList;
                List<Contact> mergedContacts = new List<Contact>();
                // The merge starts with the history's current contacts. For example, history {A,
                // B} and opportunity {B, C} give {A, B, C}, and only C is logged as added.
                foreach (Contact c in histContacts)
                    mergedContacts.Add(c);

                foreach (Contact c in oppContacts)
                {
                    // List.Contains uses Contact's equality, so a duplicate is skipped only when
                    // the two objects compare equal.
                    if (mergedContacts.Contains(c))
                        continue;

                    logger.Log("Adding contact to Opportunity History - " + c.FullName);
                    mergedContacts.Add(c);
                }

                // The merged list is reloaded by ID so that it can be assigned to
                // history.ContactList as a ContactList.
                history.ContactList = GetOppContactList(mergedContacts);
                // The save happens after the reassignment, in the same try block, so a failed
                // reload or save is logged as "Failed".
                history.Update();
                logger.Log("Updating Opp History - Passed");
            }
            catch (Exception ex)
            {
                logger.Log("Updating Opp History - Failed -" + ex.Message, LogLevel.ERROR);
            }
        }
    }
}

/*
 * Saves Exchange items of one folder to disk and keeps shared progress counters and the INI status
 * in step. TaskLoad and ThreadLoad first batch-load the requested properties for a list of items.
 * TaskLoad uses the service it is given and ThreadLoad builds its own impersonating service; both
 * then hand the list to ThreadProc. ThreadProc writes each e-mail, appointment or contact as raw
 * MIME to a file named by the MD5 hash of its unique id, skips files that already exist, and
 * records id and subject in the folder INI. Before each item it checks the status INI for an abort
 * request, and after each item it updates the global counters and the per-thread counters for
 * threads 1 to 3 in varglobal.
 */
using System;
using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Threading;

namespace Dorletia
{
    public class SaveItemThread
    {
        /// <summary>
        /// Loads properties through the given service, retrying once after a session refresh, then
        /// saves the items on the calling thread. It returns true even when ThreadProc stopped on
        /// abort.
        /// </summary>
        public static bool TaskLoad(int nThread, ExchangeService service, PropertySet pSet, ref List<Item> findResults, String curr_path, IniFile curr_f_ini, int f_totalcount)
        {
            // ServicePointManager is process-wide, so this callback governs every HTTPS connection
            // in the process, including other threads. It accepts a certificate only when there
            // are no SSL policy errors.
            ServicePointManager.ServerCertificateValidationCallback = delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            };

            try
            {
                // One batch call fills pSet for every item; ThreadProc reads Subject and
                // MimeContent through TryGetProperty, so properties missing from pSet simply skip
                // the file write.
                service.LoadPropertiesForItems(findResults, pSet);
            }
			catch (System.Exception)
			{
                // On any failure the session is refreshed for this thread number, which may
                // replace service because it is passed by ref. The load is then tried once more,
                // and a second failure propagates to the caller.
                Utility.log("Error encountered while loading items properties. Session will be refreshed now.");
                varglobal.currentDorletiasession.RefreshSession(ref service, nThread);
                service.LoadPropertiesForItems(findResults, pSet);
            }
            
            SaveItemThread.ThreadProc(nThread, findResults, curr_path, curr_f_ini, f_totalcount);
            return true;
        }

        /// <summary>
        /// Builds a separate ExchangeService from the command-line parameters that impersonates
        /// MboxName, loads the item properties through it, and saves the items. Unlike TaskLoad, a
        /// load failure here is not retried and propagates.
        /// </summary>
        public static bool ThreadLoad(int nThread, ExchangeService service, PropertySet pSet, List<Item> findResults, String curr_path, IniFile curr_f_ini, int f_totalcount, string MboxName)
        {
            // T_status is indexed from zero while nThread starts at 1, so thread 1 uses slot 0.
            // The slot is marked busy here and cleared when ThreadProc reaches the end of its
            // list.
            varglobal.T_status[nThread - 1] = true;

            // clonazione dell'exchange service
            ExchangeService service2 = new ExchangeService(ExchangeVersion.V2015_10_05);
            // The endpoint is chosen by Utility.GetServiceUrl from the Exchange 365 flag, server
            // name and domain.
            String ewsUrl = Utility.GetServiceUrl(CommandLine.Parameters.IsExchange365, CommandLine.Parameters.ServerName, CommandLine.Parameters.Domain);
            service2.Url = new System.Uri(ewsUrl);
            service2.Credentials = new WebCredentials(CommandLine.Parameters.User, CommandLine.Parameters.Password);
            service2.TraceEnabled = true;
            service2.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, MboxName);
            // Adds the X-AnchorMailbox header, or replaces it if present, because Add would throw
            // on an existing key. The header names the impersonated mailbox so Exchange can route
            // requests to it.
            if (!service2.HttpHeaders.ContainsKey("X-AnchorMailbox"))
            {
                service2.HttpHeaders.Add("X-AnchorMailbox", MboxName);
            }
            else
            {
                service2.HttpHeaders["X-AnchorMailbox"] = MboxName;
            }
            service2.UserAgent = "IxlebexBackupT3";
            // Each service gets a fresh GUID as its request id, and ReturnClientRequestId asks the
            // server to echo it back so requests from this thread can be matched in traces.
            service2.ClientRequestId = Guid.NewGuid().ToString();
            service2.ReturnClientRequestId = true;            

            service2.LoadPropertiesForItems(findResults, pSet);

            // When numberOfThread is 3, each thread writes a marker INI at a fixed path, for
            // example thread 2 writes T:\ini\IniTest2.ini.
            if (varglobal.numberOfThread == 3)
            {
                IniFile thread_ini = new IniFile(@"T:\ini\IniTest" + nThread + ".ini");
                thread_ini.IniWriteValue("TEST", "created", "YES");
            }

            SaveItemThread.ThreadProc(nThread, findResults, curr_path, curr_f_ini, f_totalcount);

            return true;
        }

        /// <summary>
        /// Saves each item and returns true, or returns false as soon as an abort is requested.
        /// f_totalcount must be nonzero because every item divides by it. nThread 1 to 3 selects
        /// the per-thread counters; any other value updates only the global ones.
        /// </summary>
        public static bool ThreadProc(int nThread, List<Item> items_list, String curr_path, IniFile curr_f_ini, int f_totalcount)
        {
            foreach (Item item in items_list)
            {
                // The status INI is read again before every item, so an action of "AB" written
                // while a folder is running stops the loop before the next item.
                if (varglobal.ini.IniReadValue("STATUS", "action", "") == "AB")
                {
                    varglobal.Risultato = "A";
                    varglobal.status = "F";
                    Utility.log("Abort called by the user. Now will exit from the backup.");
                    varglobal.ini.IniWriteValue("STATUS", "Result", "A");
                    varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                    // Items after this one are left unsaved, and the caller receives false.
                    return false;
                }

                // Get item type
                Type curr_item_type = item.GetType();
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", System.DateTime.Now.ToString("yyyyMMddHHmmss"));

                // Hashing the unique id gives a stable file name, so the same item always maps to
                // the same file and a rerun can detect earlier saves.
                String item_unique_id = Utility.HashMD5(item.Id.UniqueId);

                // controllo di non aver già scaricato l'item
                bool virtual_item_exists = false;
                // The file is looked up under the extension for the item's type; items of any
                // other type are never marked as existing.
                if (curr_item_type == typeof(EmailMessage))
                {
                    if (System.IO.File.Exists(curr_path + Path.DirectorySeparatorChar + item_unique_id + ".eml"))
                    {
                        virtual_item_exists = true;
                    }
                }
                else if (curr_item_type == typeof(Contact))
                {
                    if (System.IO.File.Exists(curr_path + Path.DirectorySeparatorChar + item_unique_id + ".vcf"))
                    {
                        virtual_item_exists = true;
                    }
                }
                else if (curr_item_type == typeof(Appointment))
                {
                    if (System.IO.File.Exists(curr_path + Path.DirectorySeparatorChar + item_unique_id + ".ics"))
                    {
                        virtual_item_exists = true;
                    }
                }

                // Only e-mails count toward total_email_items; all three saved types count toward
                // total_items.
                if (curr_item_type == typeof(EmailMessage) && !virtual_item_exists)  // check di non aver già scaricato la mail
                {
                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", System.DateTime.Now.ToString("yyyyMMddHHmmss"));
                    Interlocked.Increment(ref varglobal.total_email_items);
                    EmailMessage curr_email = (EmailMessage)item;
                    Interlocked.Increment(ref varglobal.total_items);
                    String msg_unique_id_string = curr_email.Id.UniqueId;
                    String msg_unique_id = Utility.HashMD5(msg_unique_id_string); // nome del file
                    String file_path = curr_path + Path.DirectorySeparatorChar + msg_unique_id + ".eml"; // percorso del file
                    // ITEMS maps the hash to the full unique id, and ITEM_NAMES maps it to the
                    // subject.
                    curr_f_ini.IniWriteValue("ITEMS", msg_unique_id, msg_unique_id_string);// scrivo l'id unico del file in memoria (servirà per un eventuale ripristino)
                    String msg_Subject = "";
                    curr_email.TryGetProperty<String>(ItemSchema.Subject, out msg_Subject); //attenzione sotto windows gli oggetti sono di tipo System.String
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread, "current_item", msg_Subject + ".eml");
                    curr_f_ini.IniWriteValue("ITEM_NAMES", msg_unique_id, msg_Subject);
                    MimeContent mimeContent = null;
                    int datasize = 0;
                    // FileMode.Create replaces any existing file. When MimeContent was not loaded,
                    // nothing is written and datasize stays 0, yet the item is still counted as
                    // processed.
                    if (curr_email.TryGetProperty<MimeContent>(ItemSchema.MimeContent, out mimeContent))
                    {
                        datasize = mimeContent.Content.Length;
                        using FileStream fd = new FileStream(file_path, FileMode.Create);
                        fd.Write(mimeContent.Content, 0, datasize);
                        fd.Close();
                    }
                    else
                    {
                        Utility.log("Email message: " + msg_Subject + ".eml skipped due to MimeContent not loaded");
                    }
                    // The ++ increments here are plain, while the shared total below uses
                    // Interlocked.
                    switch (nThread)
                    {
                        case 1:
                            varglobal.processed_itemsT1++;
                            varglobal.ini.IniWriteValue("PROGRESS" + nThread, "processed_items", "" + varglobal.processed_itemsT1);
                            varglobal.T1_current_mailbox_size += datasize;
                            break;
                        case 2:
                            varglobal.processed_itemsT2++;
                            varglobal.ini.IniWriteValue("PROGRESS" + nThread, "processed_items", "" + varglobal.processed_itemsT2);
                            varglobal.T2_current_mailbox_size += datasize;
                            break;
                        case 3:
                            varglobal.processed_itemsT3++;
                            varglobal.ini.IniWriteValue("PROGRESS" + nThread, "processed_items", "" + varglobal.processed_itemsT3);
                            varglobal.T3_current_mailbox_size += datasize;
                            break;
                    }
                    // The percentage uses integer division. For example, 45 processed of 200 gives
                    // 4500 / 200 = 22, and the value can pass 100 if processed_items is not reset
                    // between folders.
                    Interlocked.Increment(ref varglobal.processed_items);
                    varglobal.folder_progress = (varglobal.processed_items * 100) / f_totalcount;
                    varglobal.ini.IniWriteValue("PROGRESS", "processed_items", "" + varglobal.processed_items);
                    varglobal.ini.IniWriteValue("PROGRESS", "progress", "" + varglobal.folder_progress);
                }
                else if (curr_item_type == typeof(Appointment) && !virtual_item_exists)
                {
                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", System.DateTime.Now.ToString("yyyyMMddHHmmss"));
                    Appointment curr_appointment = (Appointment)item;
                    Interlocked.Increment(ref varglobal.total_items);
                    String msg_unique_id = Utility.HashMD5(curr_appointment.Id.UniqueId);
                    String ical_path = curr_path + Path.DirectorySeparatorChar + msg_unique_id + ".ics";

                    curr_f_ini.IniWriteValue("ITEMS", msg_unique_id, curr_appointment.Id.UniqueId);// scrivo l'id unico del file in memoria (servirà per un eventuale ripristino)

                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", System.DateTime.Now.ToString("yyyyMMddHHmmss"));
                    String msg_Subject = "";
                    curr_appointment.TryGetProperty<String>(ItemSchema.Subject, out msg_Subject);
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread, "current_item", msg_Subject + ".ics");
                    curr_f_ini.IniWriteValue("ITEM_NAMES", msg_unique_id, msg_Subject);

                    MimeContent mimeContent = null;
                    int datasize = 0;
                    if (curr_appointment.TryGetProperty<MimeContent>(ItemSchema.MimeContent, out mimeContent))
                    {
                        datasize = mimeContent.Content.Length;
                        using FileStream fd = new FileStream(ical_path, FileMode.Create);
                        fd.Write(mimeContent.Content, 0, datasize);
                        fd.Close();
                    }
                    else
                    {
                        Utility.log("Appointment: " + msg_Subject + ".ics skipped due to MimeContent not loaded");
                    }

                    switch (nThread)
                    {
                        case 1:
                            varglobal.processed_itemsT1++;
                            varglobal.ini.IniWriteValue("PROGRESS" + nThread, "processed_items", "" + varglobal.processed_itemsT1);
                            varglobal.T1_current_mailbox_size += datasize;
                            break;
                        case 2:
                            varglobal.processed_itemsT2++;
                            varglobal.ini.IniWriteValue("PROGRESS" + nThread, "processed_items", "" + varglobal.processed_itemsT2);
                            varglobal.T2_current_mailbox_size += datasize;
                            break;
                        case 3:
                            varglobal.processed_itemsT3++;
                            varglobal.ini.IniWriteValue("PROGRESS" + nThread, "processed_items", "" + varglobal.processed_itemsT3);
                            varglobal.T3_current_mailbox_size += datasize;
                            break;
                    }

                    Interlocked.Increment(ref varglobal.processed_items);
                    varglobal.folder_progress = (varglobal.processed_items * 100) / f_totalcount;
                    varglobal.ini.IniWriteValue("PROGRESS", "processed_items", "" + varglobal.processed_items);
                    varglobal.ini.IniWriteValue("PROGRESS", "progress", "" + varglobal.folder_progress);
                }
                else if (curr_item_type == typeof(Contact) && !virtual_item_exists)
                {
                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", System.DateTime.Now.ToString("yyyyMMddHHmmss"));
                    Contact curr_contact = (Contact)item;
                    Interlocked.Increment(ref varglobal.total_items);
                    String msg_unique_id = Utility.HashMD5(curr_contact.Id.UniqueId);
                    curr_f_ini.IniWriteValue("ITEMS", msg_unique_id, curr_contact.Id.UniqueId);// scrivo l'id unico del file in memoria (servirà per un eventuale ripristino)

                    String vcard_path = curr_path + Path.DirectorySeparatorChar + msg_unique_id + ".vcf";

                    String msg_Subject = "";
                    curr_contact.TryGetProperty<String>(ItemSchema.Subject, out msg_Subject);
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread, "current_item", msg_Subject + ".vcf");
                    curr_f_ini.IniWriteValue("ITEM_NAMES", msg_unique_id, msg_Subject);

                    MimeContent mimeContent = null;
                    int datasize = 0;
                    if (curr_contact.TryGetProperty<MimeContent>(ItemSchema.MimeContent, out mimeContent))
                    {
                        datasize = mimeContent.Content.Length;
                        using FileStream fd = new FileStream(vcard_path, FileMode.Create);
                        fd.Write(mimeContent.Content, 0, datasize);
                        fd.Close();
                    }
                    else
                    {
                        Utility.log("Contact: " + msg_Subject + ".vcf skipped due to MimeContent not loaded");
                    }

                    switch (nThread)
                    {
                        case 1:
                            varglobal.processed_itemsT1++;
                            varglobal.ini.IniWriteValue("PROGRESS" + nThread, "processed_items", "" + varglobal.processed_itemsT1);
                            varglobal.T1_current_mailbox_size += datasize;
                            break;
                        case 2:
                            varglobal.processed_itemsT2++;
                            varglobal.ini.IniWriteValue("PROGRESS" + nThread, "processed_items", "" + varglobal.processed_itemsT2);
                            varglobal.T2_current_mailbox_size += datasize;
                            break;
                        case 3:
                            varglobal.processed_itemsT3++;
                            varglobal.ini.IniWriteValue("PROGRESS" + nThread, "processed_items", "" + varglobal.processed_itemsT3);
                            varglobal.T3_current_mailbox_size += datasize;
                            break;
                    }

                    Interlocked.Increment(ref varglobal.processed_items);
                    varglobal.folder_progress = (varglobal.processed_items * 100) / f_totalcount;
                    varglobal.ini.IniWriteValue("PROGRESS", "processed_items", "" + varglobal.processed_items);
                    varglobal.ini.IniWriteValue("PROGRESS", "progress", "" + varglobal.folder_progress);
                }
                else
                {
                    switch (nThread)
                    {
                        case 1:
                            varglobal.processed_itemsT1++;
                            varglobal.ini.IniWriteValue("PROGRESS" + nThread, "processed_items", "" + varglobal.processed_itemsT1);
                            break;
                        case 2:
                            varglobal.processed_itemsT2++;
                            varglobal.ini.IniWriteValue("PROGRESS" + nThread, "processed_items", "" + varglobal.processed_itemsT2);
                            break;
                        case 3:
                            varglobal.processed_itemsT3++;
                            varglobal.ini.IniWriteValue("PROGRESS" + nThread, "processed_items", "" + varglobal.processed_itemsT3);
                            break;
                    }
                    Interlocked.Increment(ref varglobal.processed_items);
                    varglobal.folder_progress = (varglobal.processed_items * 100) / f_totalcount;
                    varglobal.ini.IniWriteValue("PROGRESS", "processed_items", "" + varglobal.processed_items);
                    varglobal.ini.IniWriteValue("PROGRESS", "progress", "" + varglobal.folder_progress);
                }
            }

            // Marks this thread's slot idle. This is reached only when the whole list was handled
            // without an abort.
            varglobal.T_status[nThread - 1] = false;

            return true;
        }
    }
}

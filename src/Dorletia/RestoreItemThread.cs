using Dorletia.Metodi_VCard;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using VCardReader;

namespace Dorletia
{
    public class RestoreItemThread
    {

        /// <summary>
        /// Restores each backup file into the target folder. Returns false as soon as an abort is
        /// requested, and true after all files are handled.
        /// </summary>
        public static bool LoadItem(int nThread, ExchangeService service, List<string> currPath_files, IniFile curr_f_ini, FolderId new_subFolder_Id, int num_currPath_files, bool overwrite)
        {

            foreach (var fName in currPath_files)
            {
                varglobal.ini.IniWriteValue("PROGRESS", "current_item", Path.GetFileName(fName));
                var extension = Path.GetExtension(fName);
                using (FileStream f = File.OpenRead(fName))
                {
                    // Timestamp written for every item so the status file shows the restore is
                    // still progressing.
                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));

                    //checks abort from master
                    if (varglobal.ini.IniReadValue("STATUS", "action", "") == "AB")
                    {
                        varglobal.Risultato = "A";
                        varglobal.status = "F";
                        Utility.log("Abort was called by the user. Now will exit from the backup function.");
                        varglobal.ini.IniWriteValue("STATUS", "Result", "A");
                        varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                        return false;
                    }

                    var itmId = Path.GetFileNameWithoutExtension(fName);
                    // The file name without extension is the key of the item's stored Exchange id.
                    // The id is only used when overwriting.
                    var value = curr_f_ini.IniReadValue("ITEMS", itmId);
                    switch (extension)
                    {
                        case ".eml":
                            // The whole file is read with a single Read call into a buffer of its
                            // length.
                            var bytes = new byte[f.Length];
                            f.Position = 0;
                            f.Read(bytes, 0, (int)f.Length);
                            var message = new EmailMessage(service);
                            message.MimeContent = new MimeContent("UTF-8 ", bytes);


                            // Set message flags
                            var extendedDef = new ExtendedPropertyDefinition(0x0E07, MapiPropertyType.Integer);
                            message.SetExtendedProperty(extendedDef, 1);

                            //Saving item
                            message.Save(new_subFolder_Id);
                            // Interlocked because these counters are shared by the restore
                            // threads.
                            Interlocked.Increment(ref varglobal.total_email_items);
                            break;

                        case ".vcf":
                            using (TextReader textReader = File.OpenText(fName))
                            {
                                var reader = new VCardReader.VCardReader();
                                var card = new VCard();
                                reader.ReadInto(card, textReader);
                                // With overwrite, the contact is bound by its stored id, so the
                                // ITEMS entry must exist. Otherwise a new contact is created.
                                var contactToSave = overwrite ? Contact.Bind(service, new ItemId(value)) : new Contact(service);
                                contactToSave.Body = card.Notes.FirstOrDefault() != null ? card.Notes.FirstOrDefault().Text : null;
                                string nickname = null;
                                if (card.Nicknames.Count > 0)
                                {
                                    var arr = new string[card.Nicknames.Count];
                                    card.Nicknames.CopyTo(arr, 0);
                                    nickname = string.Join(";", arr);
                                }

                                // The appended ";" guarantees a second element. For example,
                                // "Acme" gives ["Acme", ""] and "Acme;Sales" gives ["Acme",
                                // "Sales", ""].
                                var splitArr = (card.Organization + ";").Split(';');
                                var Company = splitArr[0];
                                var Department = splitArr[1];


                                contactToSave.WeddingAnniversary = card.Anniversary;
                                contactToSave.Birthday = card.BirthDate;
                                contactToSave.MiddleName = card.AdditionalNames;
                                contactToSave.Surname = card.FamilyName;
                                contactToSave.GivenName = card.GivenName;
                                contactToSave.DisplayName = card.FormattedName;
                                contactToSave.NickName = nickname;
                                contactToSave.Department = card.Department;
                                contactToSave.AssistantName = card.Assistant;
                                contactToSave.Manager = card.Manager;
                                // This overwrites the Department from card.Department set above
                                // with the one from the organization field.
                                contactToSave.Department = Department;
                                contactToSave.JobTitle = card.Title;
                                contactToSave.CompanyName = Company;
                                contactToSave.OfficeLocation = card.Office;


                                VCardReaderMethods.SetEmailAddresses(ref contactToSave, card);
                                VCardReaderMethods.SetDeliveryAddresses(ref contactToSave, card);
                                VCardReaderMethods.SetPhoneNumbers(ref contactToSave, card);

                                if (overwrite)
                                {
                                    contactToSave.Update(ConflictResolutionMode.AlwaysOverwrite);
                                }
                                else
                                {
                                    contactToSave.Save(new_subFolder_Id);
                                }
                            }
                            break;

                        case ".ics":
                            var bytes2 = new byte[f.Length];
                            f.Position = 0;
                            f.Read(bytes2, 0, (int)f.Length);
                            var appt = new Appointment(service);
                            appt.MimeContent = new MimeContent("UTF-8 ", bytes2);


                            if (overwrite)
                            {

                                // Overwrite replaces the MIME content of the existing appointment
                                // found by its stored id.
                                var idToRestore = new ItemId(value);


                                var restoredItem = Appointment.Bind(service, idToRestore);
                                restoredItem.MimeContent = appt.MimeContent;
                                restoredItem.Update(ConflictResolutionMode.AlwaysOverwrite);
                            }
                            else
                            {
                                appt.Save(new_subFolder_Id);
                            }
                            break;
                    }
                }
                // Files with any other extension are not restored but still count as processed.
                Interlocked.Increment(ref varglobal.processed_items);
                varglobal.ini.IniWriteValue("PROGRESS", "processed_items", varglobal.processed_items.ToString());
                // Integer percentage, truncated. For example, 30 processed of 120 gives 25.
                // processed_items counts across all threads and folders, not only this list.
                varglobal.folder_progress = ((varglobal.processed_items * 100) / num_currPath_files);
                varglobal.ini.IniWriteValue("PROGRESS", "progress", varglobal.folder_progress.ToString());
            }
            return true;
        }
    }
}

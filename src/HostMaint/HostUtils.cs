/*
 * Reads, searches and rewrites the Windows hosts file at its fixed system path, and resolves names
 * through DNS. The three file methods parse lines the same way. Blank lines and lines starting
 * with # are skipped, each other line is split on spaces and tabs, and the first token is the
 * address. Every later token is a host name, compared exactly, case included. File errors are
 * shown in message boxes rather than thrown.
 */
using System;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace HostMaint
{
    class HostUtils
    {
        public string getIPfromHostFile(string searchForHostName)
        {
            string thisIPAddress = "";
            string currentIPAddress = "";
            string strFileName = "c:/windows/system32/drivers/etc/hosts";
            try
            {
                string str;
                System.IO.StreamReader myFile =
                    new System.IO.StreamReader(strFileName);
                // The do-while reads at least once, so an empty file yields a null line whose
                // Length throws into the inner catch and shows a read error. The loop ends when
                // Peek returns -1 at end of file.
                do
                {
                    str = myFile.ReadLine();
                    try {
						if (str.Length>0)
						{
							if (str.Substring(0,1)!="#")
							{
								string[] thisHostEntry = str.Split(new char[] {' ','\t'});
								thisIPAddress = thisHostEntry[0];
								for (int j=1; j<thisHostEntry.Length; j++)
									{
										if (thisHostEntry[j]==searchForHostName)
										{
											// There is no break, so each matching line overwrites
											// the result and the last match in the file wins. With
											// no match, an empty string is returned.
											currentIPAddress = thisIPAddress;
										}
								}
							}
						}
					} catch (Exception ex) {
                         MessageBox.Show(@"Read Error: " + ex.Message);
                    }
                }while (myFile.Peek() != -1);
                myFile.Close();

            }
            catch (Exception ex)
            {
                MessageBox.Show(@"Error: " + ex.Message);
            }
            return currentIPAddress;
        }

        public void ReplaceIPbyHostname(string searchForHostName, string newIP)
        {
            string strFileName = "c:/windows/system32/drivers/etc/hosts";
            string temporaryFile = "c:/windows/system32/drivers/etc/hosts.back";
            try
            {
                // Any earlier hosts.back is removed so Move can take that name. After the move,
                // the original content exists only as hosts.back until the new file is written.
                if (File.Exists(temporaryFile))
                {
                    File.Delete(temporaryFile);
                }
                File.Move(strFileName, temporaryFile);

                System.IO.StreamReader SourceFile = new System.IO.StreamReader(temporaryFile);
                // Creates a new hosts file at the original path, which receives every line,
                // changed or not.
                System.IO.StreamWriter DestinationFile = new System.IO.StreamWriter(strFileName);

                string str = "";
                bool boolFound = false;

                do
                {
                    try
                    {
                        str = SourceFile.ReadLine();
                        if (str.Length > 0)
                        {
                            if (str.Substring(0, 1) != "#")
                            {
                                string[] thisHostEntry = str.Split(new char[] { ' ', '\t' });
                                for (int j = 1; j < thisHostEntry.Length; j++)
                                {
                                    if (thisHostEntry[j] == searchForHostName)
                                    {
                                        str = newIP + "\t";
                                        for (int i = 1; i < thisHostEntry.Length; i++)
                                        {
                                            str = str + thisHostEntry[i];
                                            if (i < (thisHostEntry.Length - 1))
                                            {
                                                str += " ";
                                            }
                                        }
                                        boolFound = true;
                                        break;
                                    }
                                }
                            }
                        }
                        // Lines without a match, including comments and blank lines, are copied
                        // unchanged. A line that throws before this point is not written.
                        DestinationFile.WriteLine(str);
                    }
                    catch (Exception ex) {
                        MessageBox.Show(@"Read Error: " + ex.Message);
                    }
                } while (SourceFile.Peek() != -1);
                if (!boolFound)
                {
                    // With no matching line anywhere, a new entry for the name is appended at the
                    // end.
                    DestinationFile.WriteLine(newIP + "\t" + searchForHostName);
                }
                // Closing DestinationFile flushes the rewritten content to disk.
                SourceFile.Close();
                DestinationFile.Close();

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public string getIPbyHostname(string HostName)
        {
            // Only the empty string is handled here. Null reaches Dns.GetHostAddresses, which
            // throws, and its message is returned below.
            if (HostName == "")
            {
                return string.Empty;
            }

            try
            {
                IPAddress[] addresslist = Dns.GetHostAddresses(HostName);

                if (addresslist.Length > 0)
                {
                    foreach (IPAddress theaddress in addresslist)
                    {
                        // Returns the first IPv4 address in the order DNS gives. A result with
                        // only IPv6 addresses produces an empty string.
                        if (theaddress.AddressFamily == AddressFamily.InterNetwork)
                        {
                            return theaddress.ToString();
                        }
                    }
                    return string.Empty;
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                // On failure, the exception text is returned in place of an address, so a caller
                // receives an IPv4 string, an empty string, or a message.
                return ex.Message;
            }
        }

        internal bool checkExistanceInHostfile(string searchForHostName)
        {
            bool IPAddressInFile = false;
            string strFileName = "c:/windows/system32/drivers/etc/hosts";
            try
            {
                string str;
                System.IO.StreamReader myFile =
                    new System.IO.StreamReader(strFileName);
                do
                {
                    str = myFile.ReadLine();
                    try
                    {
                        if (str.Length > 0)
                        {
                            if (str.Substring(0, 1) != "#")
                            {
                                string[] thisHostEntry = str.Split(new char[] { ' ', '\t' });
                                for (int j = 1; j < thisHostEntry.Length; j++)
                                {
                                    // Any line listing the name sets the result to true, and the
                                    // scan still reads to the end of the file.
                                    if (thisHostEntry[j] == searchForHostName)
                                    {
                                        IPAddressInFile = true;
                                    }
                                }
                            }
                        }
                    }
                    catch(Exception ex) {
                        MessageBox.Show(@"Read Error: " + ex.Message);
                    }
                }while (myFile.Peek() != -1);
                myFile.Close();

            }
            catch (Exception ex)
            {
                MessageBox.Show(@"Error: " + ex.Message);
            }
            return IPAddressInFile;
        }
    }
}

/*
 * Registers an upload site for the current user from a two-line text file named by the only
 * command-line argument. The first line becomes a registry value name under a per-user key, and
 * the second line becomes its URL. Success and failure are both reported in a message box.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;

namespace Upload.config.exe
{
	class Program
	{
		static void Main(string[] args)
		{
			string siteName;
			string siteURL;
			string caption = "EvmeDex Upload";

			// With no argument or more than one, the program exits without showing any message.
			if (args.Length != 1)
			{
				return;
			}

			try	{
				//open and read the configration file
				using (TextReader txtReader = new StreamReader(args[0]))
				{
					//first line of the configration file contains site name
					siteName = txtReader.ReadLine();
					if (string.IsNullOrEmpty(siteName))
					{
						throw new ArgumentNullException("The Upload Site Name was not found in the configuration file.");
					}

					//second line of the configration file contains the URL
					siteURL = txtReader.ReadLine();
					if (string.IsNullOrEmpty(siteURL))
					{
						throw new ArgumentNullException("The Upload URL was not found in the configuration file.");
					}

					//write the informaion to the registry
                    using (RegistryKey locationsKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\EvmeDex\EvmeDex\UploadLocations"))
					{
						if (locationsKey != null)
						{
							// Reusing a site name overwrites that name's earlier URL rather than
							// adding a second entry.
							locationsKey.SetValue(siteName, siteURL, RegistryValueKind.String);
						}
						else
						{
							throw new Exception();
						}
					}

                    string mssg = "EvmeDex is now configured to upload templates to the following site:\r\n\r\n" +
                                  "     Site Name: {0}\r\n     URL: {1}\r\n\r\nTo upload a template, right-click the template in your EvmeDex library\r\n" +
                                  "and choose 'Upload > {0}'\r\nfrom the context menu.";
                    // The site name fills both {0} slots, so the menu hint matches the registry
                    // value name.
                    MessageBox.Show(string.Format(mssg, siteName, siteURL), caption);
                }
            }
			catch (Exception ex)
			{
				// Reading, validation and registry errors all end here and are shown only as a
				// message.
				MessageBox.Show(string.Format("An error has occurred while importing the upload configuration file: \r\n\r\n{0}", ex.Message), caption);
			}
        }
	}
}

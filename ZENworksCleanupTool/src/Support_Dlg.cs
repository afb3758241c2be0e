/*
 * Gates an uninstall behind one of two checks. The first is a support key with a client value and
 * password, validated through SupportPassword. The second is an uninstall password matched against
 * the password lists in the encrypted settings document. The combo box switches between the two
 * modes and flips useSupportPassword and useUninstallPassword. Text handlers enable Apply only
 * once the chosen mode has enough input. Apply_Clicked runs the selected check, leaves the result
 * in Passed and CleanupTool.OkToUninstall, and closes the dialog, so each showing allows exactly
 * one attempt.
 */
using System;
using System.Windows.Forms;
using DALTALIX;
using DALTALIX.Auth;
using System.Xml;
using System.Collections.Generic;

namespace ZENworksCleanupTool
{
    internal partial class Support_Dlg : Form
    {
        /// <summary>
        /// The constructor and the combo handler keep these two mode flags opposite. Apply_Clicked
        /// tests each flag in turn, so if both were true the uninstall check's result would
        /// overwrite the support one.
        /// </summary>
        public bool useSupportPassword;
        public bool useUninstallPassword;

        /// <summary>
        /// Both password-list reads in UninstallPasswordCheck open this document.
        /// </summary>
        public const string SETTINGS_DOC = "Settings.xml";
        public const string SETTINGS_DOC_2 = "Settings2.xml";

        public static int MAX_PASSWORD_ATTEMPTS = 3;

        /// <summary>
        /// This shared parser supplies expiry and flag values for the constructor, IsKeyAcceptable
        /// and Key_Changed. SupportPasswordCheck builds its own instance.
        /// </summary>
        private SupportPassword password = new SupportPassword(new KeyHelper());

        /// <summary>
        /// Constructor sets up the text box
        /// </summary>
        /// <param name="cmdLineKey">string of passed in value</param>
        /// <param name="cmdLinePassword">string of passed in value</param>
        /// <param name="cmdLineClient">string of passed in value</param>
        /// <param name="useSupportKey">whether or not to prompt for key</param>
        public Support_Dlg(string cmdLineKey, string cmdLinePassword, string cmdLineClient, bool useSupportKey)
        {
            // InitializeComponent must run first, because every step below touches
            // designer-created controls.
            InitializeComponent();

            //by default, use uninstall password creds unless a key is passed in on the command line
            groupBoxSupportKey.Enabled = useSupportPassword = useSupportKey;
            groupBoxUninstallPassword.Enabled = useUninstallPassword = !useSupportKey;
            // Setting SelectedIndex raises comboBoxUninstallOption_SelectedIndexChanged right
            // away. Because that happens before the text boxes are filled, anything the handler
            // clears cannot discard the command-line values set afterwards.
            if (useSupportKey) comboBoxUninstallOption.SelectedIndex = 0;
            else comboBoxUninstallOption.SelectedIndex = 1;

            // No flags
            Flags = 0;

            // Apply starts disabled. Only Text_Changed, Key_Changed and the uninstall handlers
            // turn it on.
            Apply_Button.Enabled = false;

            if (useSupportPassword)
            {
                //If password from command line, try to do auth check
                if (!String.IsNullOrEmpty(cmdLinePassword)) Password_Textbox.Text = cmdLinePassword;
                else Password_Textbox.Text = "";

                // Verify if a client serial is required
                if (!String.IsNullOrEmpty(cmdLineClient)) Client_Textbox.Text = cmdLineClient;
                else Client_Textbox.Text = "";

                if (!String.IsNullOrEmpty(cmdLineKey))
                {
                    Key__Textbox.Text = cmdLineKey;
                    // Assigning the key text already fires Key_Changed through TextChanged. The
                    // explicit call repeats the parse, so the expiry label, Flags and Apply state
                    // reflect the command-line key.
                    Key_Changed(null, null);
                }
                else
                {
                    Key__Textbox.Text = "";
                    Expire_Time_Value.Text = "";
                    //try to do auth with anything in the reg key
                    string Key = ConfigStore.Instance.Item("Support", "Key", string.Empty);
                    // A key kept in the config store is reused only when DateCompare against the
                    // current time is positive. IsKeyAcceptable treats that same result as an
                    // unexpired key, so an expired stored key leaves the fields blank.
                    if (!string.IsNullOrEmpty(Key) &&
                        password.ExpireTime(Key).DateCompare(DateTime.Now) > 0)
                    {
                        Key__Textbox.Text = Key;
                        Key_Changed(null, null);
                    }

                }

            }

            if (useUninstallPassword)
            {
                //If password from command line, fill out the uninstall password with that value
                if (!String.IsNullOrEmpty(cmdLinePassword)) textBoxUninstallPassword.Text = cmdLinePassword;
                else textBoxUninstallPassword.Text = "";
            }

            // startup apply not clicked yet
            Passed = false;
            // Flags is set again from the current key text, matching what Key_Changed parsed above.
            Flags = (Key__Textbox.Text.Trim().Length > 12) ? password.Flags(Key__Textbox.Text.Trim()) : 0;
        }

        /// <summary>
        /// Hash function handed to the authentication module
        /// </summary>
        /// <param name="tokens">guids to combine</param>
        /// <param name="rdwHash">resulting hash</param>
        internal static void CommonMunge(Guid[] tokens, out uint rdwHash)
        {
            // Folds the GUIDs into one uint, which is handed as a callback to
            // CommonModule.Instance.Load. For each GUID it adds Data1, subtracts Data2, ORs in
            // Data3 and adds 5. With Data1=10, Data2=3, Data3=4 on a single GUID: 0+10=10, 10-3=7,
            // 7|4=7, 7+5=12. An empty array yields 0. The arithmetic is uint, so going below zero
            // wraps in the default unchecked context.
            RawGUID rawGuid;
            uint hash = 0;
            for (int i = 0; i < tokens.Length; i++)
            {
                rawGuid = (RawGUID)AuthBase.RawDataToObject(tokens[i].ToByteArray(), typeof(RawGUID));
                hash += rawGuid.Data1;
                hash -= rawGuid.Data2;
                hash |= rawGuid.Data3;
                hash += 5;
            }
            rdwHash = hash;
        }


        /// <summary>
        /// Passed property
        /// </summary>
        internal bool Passed { get; set; }

        /// <summary>
        /// Flags property
        /// </summary>
        internal int Flags { get; set; }

        /// <summary>
        /// Opens the service store, reads the encrypted settings document, and collects Password
        /// elements, first under PasswordList and then under PolicyUninstallPwdList. It returns
        /// true if any non-empty entry equals the input, ignoring case. It returns false when the
        /// store cannot be read or nothing matches.
        /// </summary>
        private bool UninstallPasswordCheck(string passedInPassword)
        {
            bool passwordMatch = false;
            bool isFileFound;

            //service store should be reading the driver store path
            bool useDriverStore = false;
            // When useNewStore is false, the service store is told to read from the driver store
            // path.
            if (!CleanupTool.useNewStore())
            {
                useDriverStore = true;
                CleanupTool.LogWriter("call ServiceStore with useDriverStore set to TRUE");
            }
            else
            {
                CleanupTool.LogWriter("call ServiceStore with useDriverStore set to FALSE");
            }

            using (DALTALIX.Store.ServiceStore stor = new DALTALIX.Store.ServiceStore("Checking password against password list in settings doc.", false, useDriverStore))
            {
                CleanupTool.LogWriter("ServiceStore returned");

                if (CleanupTool.useNewStore())
                {
                    //add needed ace to the FSFD path - that makes it writeable
                    CleanupTool.LogWriter("Adding ACL for CleanupTool to FSFD");
                    // Only the new store layout gets the ACL added before the read.
                    CleanupTool.EnsureStoreAccess(stor);
                    CleanupTool.LogWriter("Done - Adding ACL for CleanupTool to FSFD");
                }
                else
                {
                    CleanupTool.LogWriter("Older version found, so no need to add ACL");
                }



                //Get password list from the settings doc
                List<string> passwordList = new List<string>();
                XmlReader mrPasswordsXML = null;
                string regData = string.Empty;
                string valueName = SETTINGS_DOC;
                CleanupTool.LogWriter("Checking encrypted file for values");
                // A return of 0 is the only result treated as success; regData then holds the
                // decrypted XML text.
                int regRes = stor.ReadEncryptedFile(valueName, out regData);
                CleanupTool.LogWriter("ReadEncryptedFile returned: {0}", regRes);
                CleanupTool.LogWriter("ReadEncryptedFile used store path: {0}", stor.StorePath);

                if (regRes == 0)
                {
                    CleanupTool.LogWriter("accessed encrypted store file, now reading the password list");
                    // isFileFound reports whether the PasswordList element exists. The reader is
                    // disposed by using in either case.
                    using (mrPasswordsXML = XmlHelper.FindElement(regData, "PasswordList", out isFileFound))
                    {
                        if (isFileFound)
                        {
                            CleanupTool.LogWriter("found password list, so now comparing it against the entered value");
                            while (mrPasswordsXML.Read())
                            {
                                if (mrPasswordsXML.NodeType == XmlNodeType.Element)
                                {
                                    // ReadSubtree confines each read to one element, so
                                    // ReadElementContentAsString cannot run past it into the outer
                                    // reader.
                                    using (XmlReader mrPasswordRead = mrPasswordsXML.ReadSubtree())
                                    {
                                        mrPasswordRead.Read();
                                        if (mrPasswordRead.Name == "Password")
                                        {
                                            // The Tag attribute is read and its value discarded.
                                            // Entries are collected whatever their tag.
                                            XmlHelper.ReadAttributeAsString(mrPasswordRead, "Tag", (string)null);
                                            string password = mrPasswordRead.ReadElementContentAsString();

                                            passwordList.Add(password);
                                        }
                                    }
                                }
                            }

                            //now compare the uninstall password to the list of acceptable passwords
                            foreach (string passwordStr in passwordList)
                            {
                                // An empty stored entry never matches, so an empty input cannot
                                // pass against a blank list entry. The loop keeps running after a
                                // match, but the result stays true.
                                if (!String.IsNullOrEmpty(passwordStr) &&
                                     (String.Compare(passwordStr, passedInPassword, true) == 0))
                                {
                                    passwordMatch = true;
                                }
                            }
                        }
                        else
                            CleanupTool.LogWriter("Password element was not found in the XML doc");
                    }

                    //not a match in the general password list, so now check the uninstall password list
                    if (!passwordMatch)
                    {
                        CleanupTool.LogWriter("Didn't find match in the general password list, so checking uninstall password list next.");
                        // The same SETTINGS_DOC is read again, this time looking for
                        // PolicyUninstallPwdList. passwordList still holds the earlier entries, so
                        // they are compared once more alongside the new ones.
                        mrPasswordsXML = null;
                        regData = string.Empty;
                        valueName = SETTINGS_DOC;
                        CleanupTool.LogWriter("Checking encrypted file for values");
                        regRes = stor.ReadEncryptedFile(valueName, out regData);
                        CleanupTool.LogWriter("ReadEncryptedFile returned: {0}", regRes);
                        CleanupTool.LogWriter("ReadEncryptedFile used store path: {0}", stor.StorePath);

                        if (regRes == 0)
                        {
                            CleanupTool.LogWriter("accessed encrypted store file, now reading the password list");

                            using (mrPasswordsXML = XmlHelper.FindElement(regData, "PolicyUninstallPwdList", out isFileFound))
                            {
                                if (isFileFound)
                                {
                                    CleanupTool.LogWriter("found uninstall password list, so now comparing it against the entered value");
                                    while (mrPasswordsXML.Read())
                                    {
                                        if (mrPasswordsXML.NodeType == XmlNodeType.Element)
                                        {
                                            using (XmlReader mrPasswordRead = mrPasswordsXML.ReadSubtree())
                                            {
                                                mrPasswordRead.Read();
                                                if (mrPasswordRead.Name == "Password")
                                                {
                                                    XmlHelper.ReadAttributeAsString(mrPasswordRead, "Tag", (string)null);
                                                    string password = mrPasswordRead.ReadElementContentAsString();

                                                    passwordList.Add(password);
                                                }
                                            }
                                        }
                                    }

                                    //now compare the uninstall password to the list of acceptable passwords
                                    foreach (string passwordStr in passwordList)
                                    {
                                        if (!String.IsNullOrEmpty(passwordStr) &&
                                             (String.Compare(passwordStr, passedInPassword, true) == 0))
                                        {
                                            passwordMatch = true;
                                        }
                                    }
                                }
                                else
                                    CleanupTool.LogWriter("Password element was not found in the password list doc.");

                            }
                        }
                        else
                            CleanupTool.LogWriter("Could NOT read encrypted password list file, so Failed to find password list in XML doc");
                    }
                }

                else
                    CleanupTool.LogWriter("Could NOT read encrypted file, so Failed to find password list in XML doc");
            }

            // Every path that fails to read or to match reaches here with passwordMatch still
            // false.
            CleanupTool.LogWriter("Returning from Password Check with the value: {0}", passwordMatch);
            return passwordMatch;
        }

        /// <summary>
        /// Fails at once if the authentication module does not load. Each non-empty argument
        /// overrides the matching text box value. The key must carry at least one of the
        /// MachineSpecific, UserSpecific or UpperCase features. Otherwise the method returns false
        /// without calling ValidateKey.
        /// </summary>
        private bool SupportPasswordCheck(string passedInKey, string passedInPassword, string passedInClient)
        {
            // Load the authentication module code
            if (!CommonModule.Instance.Load(CommonMunge)) return false;

            // Check to see if the password supplied agrees with the key
            bool Passed = false;

            string Key = Key__Textbox.Text;
            string Password = Password_Textbox.Text;
            string Client = Client_Textbox.Text;

            if (!string.IsNullOrEmpty(passedInKey)) Key = passedInKey;
            if (!string.IsNullOrEmpty(passedInPassword)) Password = passedInPassword;
            if (!string.IsNullOrEmpty(passedInClient)) Client = passedInClient;

            SupportPassword pwd = new SupportPassword(new KeyHelper());

            string Machine = System.Environment.MachineName;
            string User = System.Environment.UserName;

            // Flags are parsed from the key text box rather than from Key, and are stored in the
            // Flags property for later readers.
            int flags = pwd.Flags(Key__Textbox.Text);
            Flags = flags;

            // Verify the flags are correct 
            if (SupportPassword.HasFlag(flags, SupportPassword.Features.MachineSpecific) ||
                SupportPassword.HasFlag(flags, SupportPassword.Features.UserSpecific) ||
                SupportPassword.HasFlag(flags, SupportPassword.Features.UpperCase))
            {
                CleanupTool.LogWriter("Correct Flags or Features for Authentication");

                // An UpperCase key without ClientVisible has the client value uppercased before
                // validation, so "abc" is checked as "ABC".
                if (SupportPassword.HasFlag(flags, SupportPassword.Features.UpperCase) &&
                    !SupportPassword.HasFlag(flags, SupportPassword.Features.ClientVisible))
                {
                    CleanupTool.LogWriter("Uppercase check.");
                    // Convert client to upper case and verify                                       
                    Client = Client.ToUpper();
                }

                bool UnsupportedAuthData;
                // Validation uses this machine's name and the current user name, so machine- or
                // user-specific keys fail anywhere else.
                Passed = pwd.ValidateKey(3, Key, Password, Client, null, Machine, User, out UnsupportedAuthData);
            }
            CleanupTool.LogWriter("Returning from SupportPassword with: {0}", Passed);
            return Passed;
        }

        /// <summary>
        /// Callback from Apply button being pressed
        /// </summary>
        /// <param name="sender">Sender object, NOT USED</param>
        /// <param name="e">EventArgs, NOT USED</param>
        public void Apply_Clicked(object sender, EventArgs e)
        {
            // OkToUninstall is cleared first, so a failed or thrown check never leaves an earlier
            // approval in place.
            CleanupTool.LogWriter("Inside Apply_Clicked");

            // Authentication is not passed yet
            CleanupTool.OkToUninstall = false;

            if (useSupportPassword)
            {
                CleanupTool.LogWriter("Trying support key parameters");
                Passed = this.SupportPasswordCheck(Key__Textbox.Text, Password_Textbox.Text, Client_Textbox.Text);
            }

            if (useUninstallPassword)
            {
                CleanupTool.LogWriter("Trying uninstall password parameters");
                // In uninstall mode, Passed is taken solely from the settings-document password
                // lists.
                Passed = UninstallPasswordCheck(textBoxUninstallPassword.Text);
            }

            if (Passed == true)
            {
                CleanupTool.LogWriter("Authentication Passed");
                CleanupTool.OkToUninstall = true;
            }
            else
            {
                // The failure message is shown only when CleanupTool allows it. OkToUninstall
                // stays false either way.
                if (CleanupTool.ShowAuthFailureDialogs)
                {
                    TopMostMessageBox.Show(this, "The password entered did not match acceptable values. Please try again.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                CleanupTool.OkToUninstall = false;
            }

            // Close the dialog
            Close();
        }

        /// <summary>
        /// Checks to see if key is acceptable
        /// </summary>
        /// <returns>true is acceptable else false</returns>
        private bool IsKeyAcceptable()
        {
            // A key is acceptable when its trimmed text is longer than 12 characters and its
            // expiry is not at or before now. A 12-character key is rejected without being parsed.
            bool Acceptable = false;

            string Key = Key__Textbox.Text.Trim();

            if ((Key.Length > 12) && !(password.ExpireTime(Key).DateCompare(DateTime.Now) <= 0))
            {
                // Key valid
                Acceptable = true;
            }

            return Acceptable;
        }

        /// <summary>
        /// Callback for handling key modified
        /// </summary>
        /// <param name="sender">object of caller</param>
        /// <param name="e">EventArgs of event</param>
        private void Text_Changed(object sender, EventArgs e)
        {
            // Apply is enabled when the key is acceptable and the client box is non-empty, plus a
            // non-empty password unless the key carries ClientShowPwd. Apply is also enabled when
            // the uninstall password box is non-empty. The ClientShowPwd flag also hides the
            // password label and box, and drops the password requirement.
            bool OkToEnableApply = false;
            bool HasPassChallenge = true;

            // Flags comes from the last key parse. While it is 0, a password is always required.
            if ((Flags & (int)SupportPassword.Features.ClientShowPwd) != 0)
            {
                HasPassChallenge = false;
            }

            // Check to see if key is acceptable
            if (IsKeyAcceptable())
            {
                // Check if client is specified
                if (Client_Textbox.Text.Length != 0)
                {
                    // If password is required, make sure the password textbox isn't empty
                    if (HasPassChallenge)
                    {
                        if (Password_Textbox.Text.Length != 0)
                        {
                            OkToEnableApply = true;
                        }
                    }
                    else
                    {
                        OkToEnableApply = true;
                    }
                }
            }

            //see if we can enable the apply button based on uninstall password is filled in
            if (textBoxUninstallPassword.Text.Length != 0)
            {
                // An uninstall password alone enables Apply, whatever the state of the support key
                // fields.
                OkToEnableApply = true;
            }

            // Enable/Disable the apply button based upon our findings
            if (OkToEnableApply == true)
            {
                Apply_Button.Enabled = true;
            }
            else
            {
                Apply_Button.Enabled = false;
            }

            // Enable/Disable password fields based upon our findings
            if (HasPassChallenge == true)
            {
                Password_Label.Show();
                Password_Textbox.Show();
            }
            else
            {
                Password_Label.Hide();
                Password_Textbox.Hide();
            }

        }
        /// <summary>
        /// A trimmed key longer than 12 characters is parsed for expiry and flags. The expiry is
        /// shown in local time, or left blank when it parses to DateTime.MinValue. Shorter keys
        /// clear the expiry and reset Flags to 0. Text_Changed then runs, so the Apply button and
        /// password visibility follow the new flags.
        /// </summary>
        private void Key_Changed(object sender, EventArgs e)
        {
            // Obtain the key
            string Key = Key__Textbox.Text.Trim();
            string Expire = "";

            if (Key.Length > 12)
            {
                // Compute/extract the expiration time
                DateTime ExpireTime = password.ExpireTime(Key);

                if (ExpireTime != DateTime.MinValue)
                {
                    Expire = ExpireTime.ToLocalTime().ToString();
                }

                // Extract the flags
                Flags = password.Flags(Key);
            }
            else
            {
                // Send back default values
                Expire = "";
                Flags = 0;
            }

            Expire_Time_Value.Text = Expire;

            // Callback the text changed event
            Text_Changed(sender, e);
        }

        /// <summary>
        /// The mode is chosen by whether the selected item's text contains "Support" or
        /// "Uninstall". An item with neither word changes nothing. Switching modes clears the other
        /// mode's fields. Clearing the key text fires Key_Changed, which resets Flags to 0 and
        /// re-evaluates Apply.
        /// </summary>
        private void comboBoxUninstallOption_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboBoxUninstallOption.SelectedItem.ToString().Contains("Support"))
            {
                groupBoxSupportKey.Enabled = true;
                groupBoxUninstallPassword.Enabled = false;
                useSupportPassword = true;
                useUninstallPassword = false;
                textBoxUninstallPassword.Text = string.Empty;
            }

            if (comboBoxUninstallOption.SelectedItem.ToString().Contains("Uninstall"))
            {
                groupBoxSupportKey.Enabled = false;
                groupBoxUninstallPassword.Enabled = true;
                useSupportPassword = false;
                useUninstallPassword = true;
                // Apply is set here from the uninstall box alone, because the support fields are
                // about to be emptied.
                if (!String.IsNullOrEmpty(textBoxUninstallPassword.Text)) Apply_Button.Enabled = true;
                else Apply_Button.Enabled = false;
                Key__Textbox.Text = string.Empty;
                Password_Textbox.Text = string.Empty;
                Client_Textbox.Text = string.Empty;
            }
        }

        private void textBoxUninstallPassword_TextChanged(object sender, EventArgs e)
        {
            // This handler enables Apply only from the uninstall box's own text and ignores the
            // support key fields.
            if (!String.IsNullOrEmpty(textBoxUninstallPassword.Text)) Apply_Button.Enabled = true;
            else Apply_Button.Enabled = false;
        }

        /// <summary>
        /// when this form is loaded, activate it and bring it to the front
        /// </summary>
        /// <param name="sender">object - not used</param>
        /// <param name="e">EventArgs - not used</param>
        private void Support_Dlg_Load(object sender, EventArgs e)
        {
            // Activating on Load gives the dialog focus as soon as it first appears.
            Activate();
            this.BringToFront();
        }
    }
}

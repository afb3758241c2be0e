/*
 * Serves embedded resources and releases a key phrase only after a caller passes a checksum
 * handshake, and supplies a password dialog for uninstalling. A component calls
 * ResourceAuth.Instance.Load with a callback; the class sends it random GUIDs and compares the
 * callback's hash with its own. The result is kept in the single ResourceAuth instance, and
 * ResourceMgmt.STD_KEY_PHRASE reads it on every access. The dialog checks the typed text against
 * CompareList and counts failed attempts until MaxAttempts is reached.
 */
namespace DALTALIX
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Timers;
    using System.ComponentModel;
    using System.Drawing;
    using System.Text;
    using System.Windows.Forms;

    public class ResourceMgmt
    {
        private static System.Resources.ResourceManager resourceMan;

        private static System.Globalization.CultureInfo resourceCulture;

        public const string PublicKeyId = "Public_Key";

        /// <summary>
        /// Reachable only through STD_KEY_PHRASE, which checks the handshake state first.
        /// </summary>
        private const string STD_KEY_PHRASE_VAL = "YOUR_STD_KEY_PHRASE";

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                // Created on first access and reused by every later lookup.
                if ((resourceMan == null))
                {
                    resourceMan = new System.Resources.ResourceManager("DALTALIX.Resource.Properties.Resources", typeof(ResourceMgmt).Assembly);
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture
        {
            get
            {
                // While this stays null, the resource manager looks up resources for the current
                // UI culture.
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        public static string STD_KEY_PHRASE
        {
            get
            {
                // IsAuthenticated throws ArgumentException when no handshake has succeeded, so
                // this getter raises that exception to its caller instead of reaching the null
                // branch.
                if (ResourceAuth.Instance.IsAuthenticated() == true)
                    return STD_KEY_PHRASE_VAL;
                else
                    return null;
            }
        }

        public static string GetString(string resID)
        {
            return ResourceManager.GetString(resID, resourceCulture);
        }

        public static UnmanagedMemoryStream GetStream(string resID)
        {
            return ResourceManager.GetStream(resID, resourceCulture);
        }

        public static object GetObject(string resID)
        {
            return ResourceManager.GetObject(resID, resourceCulture);
        }

        public static byte[] GetBinary(string resID)
        {
            // Returns null when the resource is missing; a resource that is not a byte array makes
            // the cast throw InvalidCastException.
            return (byte[])(ResourceManager.GetObject(resID, resourceCulture));
        }

    }

    public sealed class ResourceAuth
    {
        /// <summary>
        /// Return sole instance of the class: Initialization ocurrs when first accessed.
        /// Thread safe via normal Singleton model
        /// </summary>
        public static ResourceAuth Instance
        {
            get
            {
                return Singleton<ResourceAuth>.Instance;
            }
        }

        /// <summary>
        /// Shared by all callers through the single instance, and holds the result of the most
        /// recent Load.
        /// </summary>
        private bool authenticated;

        /// <summary>
        /// private constructor
        /// </summary>
        private ResourceAuth()
        {
            authenticated = false;
        }

        internal bool IsAuthenticated()
        {
            if (authenticated == false)
                throw new ArgumentException("Resource: not authenticated");
            return authenticated;
        }

        private void Package(out Guid[] tokens)
        {
            Random rand = new Random();
            // The upper bound of Next is exclusive, so a handshake uses 7 to 14 tokens.
            int rcnt = rand.Next(7, 15);
            tokens = new Guid[rcnt];
            for (int i = 0; i < rcnt; i++)
            {
                tokens[i] = Guid.NewGuid();
            }
        }

        private static object RawDataToObject(byte[] rawData, Type overlayType)
        {
            object val = null;
            // Pinning keeps the byte array at a fixed address while the structure is copied out of
            // it.
            GCHandle handle = GCHandle.Alloc(rawData, GCHandleType.Pinned);
            try
            {
                val = Marshal.PtrToStructure(handle.AddrOfPinnedObject(), overlayType);
            }
            finally
            {
                handle.Free();
            }
            return val;
        }

        /// <summary>
        /// Folds every token into one hash. For a token with Data1=10, Data2=3, Data3=4, Data4[0]=2
        /// and Data4[1]=1, starting from 0: +10 gives 10, -3 gives 7, |4 keeps 7, +2 gives 9, -1
        /// gives 8, and +1 gives 9.
        /// </summary>
        private void Munge(Guid[] tokens, out uint rdwHash)
        {
            RawGUID tkn;
            uint hdwhash = 0;
            for (int i = 0; i < tokens.Length; i++)
            {
                // The 16 bytes from ToByteArray are laid over RawGUID so its fields can be read as
                // numbers.
                tkn = (RawGUID)RawDataToObject(tokens[i].ToByteArray(), typeof(RawGUID));
                hdwhash += tkn.Data1;
                hdwhash -= tkn.Data2;
                // The OR step makes the result depend on the order of the steps and of the tokens.
                // A callback must apply the same steps in the same order to produce an equal hash.
                hdwhash |= tkn.Data3;
                hdwhash += tkn.Data4[0];
                hdwhash -= tkn.Data4[1];
                hdwhash += 1;
            }
            rdwHash = hdwhash;
        }

        private bool AuthComponent(Authenticate p)
        {
            Guid[] tokens;
            Package(out tokens);

            UInt32 rdwHash;
            // The callback receives the same token array that Munge hashes next, and must return
            // the matching hash through rdwHash.
            p(tokens, out rdwHash);

            UInt32 munged;
            Munge(tokens, out munged);

            // A failed handshake also sets the flag back to false, so one bad Load withdraws
            // access granted by an earlier success.
            if (rdwHash == munged)
                authenticated = true;
            else
                authenticated = false;
            return authenticated;
        }

        public bool Load(Authenticate p)
        {
            if (AuthComponent(p) == false)
                return false;

            return true;
        }
    }

    public class UninstallPwd_Dlg : Form
    {
        public const int DEFAULT_ATTEMTPS = 3;

        private IContainer components;
        private Button Uninstall_Button;
        private Button Cancel_Button;
        private TextBox Password_Text;
        private Label Uninstall_Pwd_Label;
        private PictureBox logo_picture_box;

        public UninstallPwd_Dlg()
        {
            InitializeComponent();
            Password_Text.Clear();
            Password = string.Empty;
            Passed = false;
            MaxAttempts = DEFAULT_ATTEMTPS;
            // Starts with three attempts and no match. The caller must set CompareList before the
            // user submits text.
            CntAttempt = 0;
        }

        public string Password { get; set; }
        public bool Passed { get; set; }
        public List<string> CompareList { get; set; }
        public string TitleText { get; set; }
        public string PromptText { get; set; }
        public int MaxAttempts { get; set; }
        public int CntAttempt { get; set; }
        public string FailureTitle { get; set; }
        public string FailureMessage { get; set; }
        public string FailureAttemptsExceededMsg { get; set; }

        private void Cancel_Button_Clicked(object sender, EventArgs e)
        {
            Close();
        }

        private void Uninstall_Button_Clicked(object sender, EventArgs e)
        {
            // Empty text skips the comparison and counts as a failed attempt. Non-empty text is
            // compared against CompareList, which throws if the list is null.
            if (string.IsNullOrEmpty(Password_Text.Text) == false)
            {
                foreach (string s in CompareList)
                {
                    // Compare is case-sensitive and uses the current culture's rules.
                    if (string.Compare(Password_Text.Text, s) == 0)
                    {
                        Password = s;
                        Passed = true;
                        break;
                    }
                }
            }
            if (Passed == false)
            {
                // The counter increases before the check. With MaxAttempts at 3, failures one and
                // two show FailureMessage, and the third shows the exceeded message and closes. An
                // empty FailureMessage closes the dialog on the first failure.
                if (++CntAttempt >= MaxAttempts || string.IsNullOrEmpty(FailureMessage) == true)
                {
                    if (string.IsNullOrEmpty(FailureAttemptsExceededMsg) == false)
                    {
                        MessageBox.Show(FailureAttemptsExceededMsg, FailureTitle, MessageBoxButtons.OK);
                    }
                    Close();
                }
                else
                    MessageBox.Show(FailureMessage, FailureTitle, MessageBoxButtons.OK);
            }
            else
                Close();
        }

        private void UninstallPwd_Dlg_Load(object sender, EventArgs e)
        {
            // When these are empty, the label and caption keep the text applied from the form's
            // resources.
            if (string.IsNullOrEmpty(PromptText) == false)
            {
                Uninstall_Pwd_Label.Text = PromptText;
            }

            if (string.IsNullOrEmpty(TitleText) == false)
            {
                Text = TitleText;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// AcceptButton lets Enter act as the uninstall button, and CancelButton lets Esc close the
        /// dialog with DialogResult.Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(UninstallPwd_Dlg));
            this.Uninstall_Button = new Button();
            this.Cancel_Button = new Button();
            this.Password_Text = new TextBox();
            this.Uninstall_Pwd_Label = new Label();
            this.logo_picture_box = new PictureBox();
            ((ISupportInitialize)(this.logo_picture_box)).BeginInit();
            this.SuspendLayout();
            //
            // Uninstall_Button
            //
            resources.ApplyResources(this.Uninstall_Button, "Uninstall_Button");
            this.Uninstall_Button.Name = "Uninstall_Button";
            this.Uninstall_Button.UseVisualStyleBackColor = true;
            this.Uninstall_Button.Click += new EventHandler(this.Uninstall_Button_Clicked);
            //
            // Cancel_Button
            //
            this.Cancel_Button.DialogResult = DialogResult.Cancel;
            resources.ApplyResources(this.Cancel_Button, "Cancel_Button");
            this.Cancel_Button.Name = "Cancel_Button";
            this.Cancel_Button.UseVisualStyleBackColor = true;
            this.Cancel_Button.Click += new EventHandler(this.Cancel_Button_Clicked);
            //
            // Password_Text
            //
            this.Password_Text.BorderStyle = BorderStyle.FixedSingle;
            resources.ApplyResources(this.Password_Text, "Password_Text");
            this.Password_Text.Name = "Password_Text";
            this.Password_Text.UseSystemPasswordChar = true;
            //
            // Uninstall_Pwd_Label
            //
            resources.ApplyResources(this.Uninstall_Pwd_Label, "Uninstall_Pwd_Label");
            this.Uninstall_Pwd_Label.Name = "Uninstall_Pwd_Label";
            //
            // logo_picture_box
            //
            resources.ApplyResources(this.logo_picture_box, "logo_picture_box");
            this.logo_picture_box.Name = "logo_picture_box";
            this.logo_picture_box.TabStop = false;
            //
            // UninstallPwd_Dlg
            //
            this.AcceptButton = this.Uninstall_Button;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.Window;
            this.CancelButton = this.Cancel_Button;
            this.Controls.Add(this.logo_picture_box);
            this.Controls.Add(this.Uninstall_Pwd_Label);
            this.Controls.Add(this.Password_Text);
            this.Controls.Add(this.Cancel_Button);
            this.Controls.Add(this.Uninstall_Button);
            this.DoubleBuffered = true;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UninstallPwd_Dlg";
            this.TopMost = true;
            this.Load += new EventHandler(this.UninstallPwd_Dlg_Load);
            ((ISupportInitialize)(this.logo_picture_box)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

namespace TimeStampClient {
	partial class TimeStampClient {
		/// <summary>
		/// Variable del diseñador necesaria.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Limpiar los recursos que se estén usando.
		/// </summary>
		/// <param name="disposing">true si los recursos administrados se deben eliminar; false en caso contrario, false.</param>
		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}



		#region Código generado por el Diseñador de Windows Forms

		/// <summary>
		/// Método necesario para admitir el Diseñador. No se puede modificar
		/// el contenido de este método con el editor de código.
		/// </summary>
		private void InitializeComponent() {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TimeStampClient));
			this.buttonQuit = new System.Windows.Forms.Button();
			this.labelDateTimeNow = new System.Windows.Forms.ToolStripStatusLabel();
			this.labelUptime = new System.Windows.Forms.ToolStripStatusLabel();
			this.groupBoxTSASettings = new System.Windows.Forms.GroupBox();
			this.checkBoxRequiresAuthentication = new System.Windows.Forms.CheckBox();
			this.textBoxPassword = new System.Windows.Forms.TextBox();
			this.labelPassword = new System.Windows.Forms.Label();
			this.textBoxUsername = new System.Windows.Forms.TextBox();
			this.labelUsername = new System.Windows.Forms.Label();
			this.checkBoxIncludeNonce = new System.Windows.Forms.CheckBox();
			this.textBoxPolicyOid = new System.Windows.Forms.TextBox();
			this.checkBoxRequiresPolicyOid = new System.Windows.Forms.CheckBox();
			this.comboBoxHashAlgorithm = new System.Windows.Forms.ComboBox();
			this.labelTSAHashAlgorithm = new System.Windows.Forms.Label();
			this.textBoxTsaUrl = new System.Windows.Forms.TextBox();
			this.labelTSAServerURL = new System.Windows.Forms.Label();
			this.checkBoxSaveTSRespFile = new System.Windows.Forms.CheckBox();
			this.textBoxSaveTSRespFile = new System.Windows.Forms.TextBox();
			this.buttonSaveTSRespFile = new System.Windows.Forms.Button();
			this.radioButtonSendRandomTSR = new System.Windows.Forms.RadioButton();
			this.buttonSelectTimeStampFile = new System.Windows.Forms.Button();
			this.textBoxLoadTSFile = new System.Windows.Forms.TextBox();
			this.radioButtonTimeStampFile = new System.Windows.Forms.RadioButton();
			this.buttonRunTheTest = new System.Windows.Forms.Button();
			this.groupBoxInformation = new System.Windows.Forms.GroupBox();
			this.labelInfo = new System.Windows.Forms.Label();
			this.groupBoxTSARequest = new System.Windows.Forms.GroupBox();
			this.numericUpDownRequests = new System.Windows.Forms.NumericUpDown();
			this.checkBoxSendMultipleRequests = new System.Windows.Forms.CheckBox();
			this.buttonRestoreDefaults = new System.Windows.Forms.Button();
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.tabPage2 = new System.Windows.Forms.TabPage();
			this.button2 = new System.Windows.Forms.Button();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.labelResultTSA = new System.Windows.Forms.Label();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.labelTSAInfoTSA = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.label1 = new System.Windows.Forms.Label();
			this.textBoxTimeStampResponse = new System.Windows.Forms.TextBox();
			this.labelDigitallySign = new System.Windows.Forms.Label();
			this.buttonSelectTheTimeStampResponse = new System.Windows.Forms.Button();
			this.buttonSelectOriginalDocument = new System.Windows.Forms.Button();
			this.textBoxOriginalDocument = new System.Windows.Forms.TextBox();
			this.buttonCheckTSAResponse = new System.Windows.Forms.Button();
			this.groupBoxTSASettings.SuspendLayout();
			this.groupBoxInformation.SuspendLayout();
			this.groupBoxTSARequest.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownRequests)).BeginInit();
			this.tabControl1.SuspendLayout();
			this.tabPage1.SuspendLayout();
			this.tabPage2.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// buttonQuit
			// 
			this.buttonQuit.Location = new System.Drawing.Point(638, 398);
			this.buttonQuit.Name = "buttonQuit";
			this.buttonQuit.Size = new System.Drawing.Size(48, 23);
			this.buttonQuit.TabIndex = 5;
			this.buttonQuit.Text = "Exit";
			this.buttonQuit.UseVisualStyleBackColor = true;
			this.buttonQuit.Click += new System.EventHandler(this.buttonQuit_Click);
			// 
			// labelDateTimeNow
			// 
			this.labelDateTimeNow.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.labelDateTimeNow.Name = "labelDateTimeNow";
			this.labelDateTimeNow.Size = new System.Drawing.Size(91, 17);
			this.labelDateTimeNow.Text = "System time: - ";
			this.labelDateTimeNow.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// labelUptime
			// 
			this.labelUptime.Name = "labelUptime";
			this.labelUptime.Size = new System.Drawing.Size(1035, 17);
			this.labelUptime.Spring = true;
			this.labelUptime.Text = "Up Time: - ";
			this.labelUptime.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// groupBoxTSASettings
			// 
			this.groupBoxTSASettings.Controls.Add(this.checkBoxRequiresAuthentication);
			this.groupBoxTSASettings.Controls.Add(this.textBoxPassword);
			this.groupBoxTSASettings.Controls.Add(this.labelPassword);
			this.groupBoxTSASettings.Controls.Add(this.textBoxUsername);
			this.groupBoxTSASettings.Controls.Add(this.labelUsername);
			this.groupBoxTSASettings.Controls.Add(this.checkBoxIncludeNonce);
			this.groupBoxTSASettings.Controls.Add(this.textBoxPolicyOid);
			this.groupBoxTSASettings.Controls.Add(this.checkBoxRequiresPolicyOid);
			this.groupBoxTSASettings.Controls.Add(this.comboBoxHashAlgorithm);
			this.groupBoxTSASettings.Controls.Add(this.labelTSAHashAlgorithm);
			this.groupBoxTSASettings.Controls.Add(this.textBoxTsaUrl);
			this.groupBoxTSASettings.Controls.Add(this.labelTSAServerURL);
			this.groupBoxTSASettings.Location = new System.Drawing.Point(6, 6);
			this.groupBoxTSASettings.Name = "groupBoxTSASettings";
			this.groupBoxTSASettings.Size = new System.Drawing.Size(364, 199);
			this.groupBoxTSASettings.TabIndex = 42;
			this.groupBoxTSASettings.TabStop = false;
			this.groupBoxTSASettings.Text = "Server Settings";
			// 
			// checkBoxRequiresAuthentication
			// 
			this.checkBoxRequiresAuthentication.AutoSize = true;
			this.checkBoxRequiresAuthentication.Location = new System.Drawing.Point(9, 54);
			this.checkBoxRequiresAuthentication.Name = "checkBoxRequiresAuthentication";
			this.checkBoxRequiresAuthentication.Size = new System.Drawing.Size(226, 17);
			this.checkBoxRequiresAuthentication.TabIndex = 53;
			this.checkBoxRequiresAuthentication.Text = "Time Stamp Server requires authentication";
			this.checkBoxRequiresAuthentication.UseVisualStyleBackColor = true;
			this.checkBoxRequiresAuthentication.CheckedChanged += new System.EventHandler(this.manageInterfaceEvent);
			// 
			// textBoxPassword
			// 
			this.textBoxPassword.Enabled = false;
			this.textBoxPassword.Location = new System.Drawing.Point(258, 75);
			this.textBoxPassword.Name = "textBoxPassword";
			this.textBoxPassword.Size = new System.Drawing.Size(100, 20);
			this.textBoxPassword.TabIndex = 52;
			this.textBoxPassword.UseSystemPasswordChar = true;
			// 
			// labelPassword
			// 
			this.labelPassword.AutoSize = true;
			this.labelPassword.Enabled = false;
			this.labelPassword.Location = new System.Drawing.Point(197, 79);
			this.labelPassword.Name = "labelPassword";
			this.labelPassword.Size = new System.Drawing.Size(56, 13);
			this.labelPassword.TabIndex = 51;
			this.labelPassword.Text = "Password:";
			// 
			// textBoxUsername
			// 
			this.textBoxUsername.Enabled = false;
			this.textBoxUsername.Location = new System.Drawing.Point(88, 76);
			this.textBoxUsername.Name = "textBoxUsername";
			this.textBoxUsername.Size = new System.Drawing.Size(100, 20);
			this.textBoxUsername.TabIndex = 50;
			// 
			// labelUsername
			// 
			this.labelUsername.AutoSize = true;
			this.labelUsername.Enabled = false;
			this.labelUsername.Location = new System.Drawing.Point(27, 78);
			this.labelUsername.Name = "labelUsername";
			this.labelUsername.Size = new System.Drawing.Size(58, 13);
			this.labelUsername.TabIndex = 49;
			this.labelUsername.Text = "Username:";
			// 
			// checkBoxIncludeNonce
			// 
			this.checkBoxIncludeNonce.AutoSize = true;
			this.checkBoxIncludeNonce.Location = new System.Drawing.Point(9, 160);
			this.checkBoxIncludeNonce.Name = "checkBoxIncludeNonce";
			this.checkBoxIncludeNonce.Size = new System.Drawing.Size(165, 17);
			this.checkBoxIncludeNonce.TabIndex = 48;
			this.checkBoxIncludeNonce.Text = "Include a NONCE in Request";
			this.checkBoxIncludeNonce.UseVisualStyleBackColor = true;
			// 
			// textBoxPolicyOid
			// 
			this.textBoxPolicyOid.Enabled = false;
			this.textBoxPolicyOid.Location = new System.Drawing.Point(135, 120);
			this.textBoxPolicyOid.Name = "textBoxPolicyOid";
			this.textBoxPolicyOid.Size = new System.Drawing.Size(223, 20);
			this.textBoxPolicyOid.TabIndex = 47;
			this.textBoxPolicyOid.Text = "1.3.6.1.4.1.13762.3";
			// 
			// checkBoxRequiresPolicyOid
			// 
			this.checkBoxRequiresPolicyOid.AutoSize = true;
			this.checkBoxRequiresPolicyOid.Location = new System.Drawing.Point(9, 123);
			this.checkBoxRequiresPolicyOid.Name = "checkBoxRequiresPolicyOid";
			this.checkBoxRequiresPolicyOid.Size = new System.Drawing.Size(122, 17);
			this.checkBoxRequiresPolicyOid.TabIndex = 46;
			this.checkBoxRequiresPolicyOid.Text = "Request Policy OID:";
			this.checkBoxRequiresPolicyOid.UseVisualStyleBackColor = true;
			this.checkBoxRequiresPolicyOid.CheckedChanged += new System.EventHandler(this.manageInterfaceEvent);
			// 
			// comboBoxHashAlgorithm
			// 
			this.comboBoxHashAlgorithm.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxHashAlgorithm.FormattingEnabled = true;
			this.comboBoxHashAlgorithm.Items.AddRange(new object[] {
            "SHA1",
            "SHA256",
            "SHA384",
            "SHA512"});
			this.comboBoxHashAlgorithm.Location = new System.Drawing.Point(271, 157);
			this.comboBoxHashAlgorithm.Name = "comboBoxHashAlgorithm";
			this.comboBoxHashAlgorithm.Size = new System.Drawing.Size(86, 21);
			this.comboBoxHashAlgorithm.TabIndex = 45;
			// 
			// labelTSAHashAlgorithm
			// 
			this.labelTSAHashAlgorithm.AutoSize = true;
			this.labelTSAHashAlgorithm.Location = new System.Drawing.Point(184, 161);
			this.labelTSAHashAlgorithm.Name = "labelTSAHashAlgorithm";
			this.labelTSAHashAlgorithm.Size = new System.Drawing.Size(81, 13);
			this.labelTSAHashAlgorithm.TabIndex = 44;
			this.labelTSAHashAlgorithm.Text = "Hash Algorithm:";
			// 
			// textBoxTsaUrl
			// 
			this.textBoxTsaUrl.Location = new System.Drawing.Point(135, 19);
			this.textBoxTsaUrl.Name = "textBoxTsaUrl";
			this.textBoxTsaUrl.Size = new System.Drawing.Size(223, 20);
			this.textBoxTsaUrl.TabIndex = 43;
			this.textBoxTsaUrl.Text = "https://tsa.example/tsa/get.aspx";
			// 
			// labelTSAServerURL
			// 
			this.labelTSAServerURL.AutoSize = true;
			this.labelTSAServerURL.Location = new System.Drawing.Point(6, 22);
			this.labelTSAServerURL.Name = "labelTSAServerURL";
			this.labelTSAServerURL.Size = new System.Drawing.Size(125, 13);
			this.labelTSAServerURL.TabIndex = 0;
			this.labelTSAServerURL.Text = "Time Stamp Server URL:";
			// 
			// checkBoxSaveTSRespFile
			// 
			this.checkBoxSaveTSRespFile.AutoSize = true;
			this.checkBoxSaveTSRespFile.Location = new System.Drawing.Point(9, 94);
			this.checkBoxSaveTSRespFile.Name = "checkBoxSaveTSRespFile";
			this.checkBoxSaveTSRespFile.Size = new System.Drawing.Size(179, 17);
			this.checkBoxSaveTSRespFile.TabIndex = 43;
			this.checkBoxSaveTSRespFile.Text = "Save the Time Stamp Response";
			this.checkBoxSaveTSRespFile.UseVisualStyleBackColor = true;
			this.checkBoxSaveTSRespFile.CheckedChanged += new System.EventHandler(this.manageInterfaceEvent);
			// 
			// textBoxSaveTSRespFile
			// 
			this.textBoxSaveTSRespFile.Enabled = false;
			this.textBoxSaveTSRespFile.Location = new System.Drawing.Point(30, 115);
			this.textBoxSaveTSRespFile.Name = "textBoxSaveTSRespFile";
			this.textBoxSaveTSRespFile.Size = new System.Drawing.Size(285, 20);
			this.textBoxSaveTSRespFile.TabIndex = 44;
			// 
			// buttonSaveTSRespFile
			// 
			this.buttonSaveTSRespFile.Enabled = false;
			this.buttonSaveTSRespFile.Location = new System.Drawing.Point(321, 112);
			this.buttonSaveTSRespFile.Name = "buttonSaveTSRespFile";
			this.buttonSaveTSRespFile.Size = new System.Drawing.Size(37, 23);
			this.buttonSaveTSRespFile.TabIndex = 48;
			this.buttonSaveTSRespFile.Text = "...";
			this.buttonSaveTSRespFile.UseVisualStyleBackColor = true;
			this.buttonSaveTSRespFile.Click += new System.EventHandler(this.buttonSaveTSRespFile_Click);
			// 
			// radioButtonSendRandomTSR
			// 
			this.radioButtonSendRandomTSR.AutoSize = true;
			this.radioButtonSendRandomTSR.Checked = true;
			this.radioButtonSendRandomTSR.Location = new System.Drawing.Point(9, 19);
			this.radioButtonSendRandomTSR.Name = "radioButtonSendRandomTSR";
			this.radioButtonSendRandomTSR.Size = new System.Drawing.Size(199, 17);
			this.radioButtonSendRandomTSR.TabIndex = 46;
			this.radioButtonSendRandomTSR.TabStop = true;
			this.radioButtonSendRandomTSR.Text = "Send a random Time Stamp Request";
			this.radioButtonSendRandomTSR.UseVisualStyleBackColor = true;
			this.radioButtonSendRandomTSR.CheckedChanged += new System.EventHandler(this.manageInterfaceEvent);
			// 
			// buttonSelectTimeStampFile
			// 
			this.buttonSelectTimeStampFile.Enabled = false;
			this.buttonSelectTimeStampFile.Location = new System.Drawing.Point(321, 45);
			this.buttonSelectTimeStampFile.Name = "buttonSelectTimeStampFile";
			this.buttonSelectTimeStampFile.Size = new System.Drawing.Size(37, 23);
			this.buttonSelectTimeStampFile.TabIndex = 47;
			this.buttonSelectTimeStampFile.Text = "...";
			this.buttonSelectTimeStampFile.UseVisualStyleBackColor = true;
			this.buttonSelectTimeStampFile.Click += new System.EventHandler(this.buttonSelectTimeStampFile_Click);
			// 
			// textBoxLoadTSFile
			// 
			this.textBoxLoadTSFile.Enabled = false;
			this.textBoxLoadTSFile.Location = new System.Drawing.Point(121, 47);
			this.textBoxLoadTSFile.Name = "textBoxLoadTSFile";
			this.textBoxLoadTSFile.Size = new System.Drawing.Size(194, 20);
			this.textBoxLoadTSFile.TabIndex = 44;
			// 
			// radioButtonTimeStampFile
			// 
			this.radioButtonTimeStampFile.AutoSize = true;
			this.radioButtonTimeStampFile.Location = new System.Drawing.Point(9, 48);
			this.radioButtonTimeStampFile.Name = "radioButtonTimeStampFile";
			this.radioButtonTimeStampFile.Size = new System.Drawing.Size(109, 17);
			this.radioButtonTimeStampFile.TabIndex = 46;
			this.radioButtonTimeStampFile.Text = "Time Stamp a file:";
			this.radioButtonTimeStampFile.UseVisualStyleBackColor = true;
			this.radioButtonTimeStampFile.CheckedChanged += new System.EventHandler(this.manageInterfaceEvent);
			// 
			// buttonRunTheTest
			// 
			this.buttonRunTheTest.Location = new System.Drawing.Point(524, 398);
			this.buttonRunTheTest.Name = "buttonRunTheTest";
			this.buttonRunTheTest.Size = new System.Drawing.Size(108, 23);
			this.buttonRunTheTest.TabIndex = 49;
			this.buttonRunTheTest.Text = "Run a Test";
			this.buttonRunTheTest.UseVisualStyleBackColor = true;
			this.buttonRunTheTest.Click += new System.EventHandler(this.buttonRunTheTest_Click);
			// 
			// groupBoxInformation
			// 
			this.groupBoxInformation.Controls.Add(this.labelInfo);
			this.groupBoxInformation.Location = new System.Drawing.Point(376, 6);
			this.groupBoxInformation.Name = "groupBoxInformation";
			this.groupBoxInformation.Size = new System.Drawing.Size(326, 386);
			this.groupBoxInformation.TabIndex = 49;
			this.groupBoxInformation.TabStop = false;
			this.groupBoxInformation.Text = "Time Stamp Response Information";
			// 
			// labelInfo
			// 
			this.labelInfo.Location = new System.Drawing.Point(6, 16);
			this.labelInfo.Name = "labelInfo";
			this.labelInfo.Size = new System.Drawing.Size(314, 360);
			this.labelInfo.TabIndex = 0;
			// 
			// groupBoxTSARequest
			// 
			this.groupBoxTSARequest.Controls.Add(this.numericUpDownRequests);
			this.groupBoxTSARequest.Controls.Add(this.checkBoxSendMultipleRequests);
			this.groupBoxTSARequest.Controls.Add(this.checkBoxSaveTSRespFile);
			this.groupBoxTSARequest.Controls.Add(this.radioButtonSendRandomTSR);
			this.groupBoxTSARequest.Controls.Add(this.buttonSelectTimeStampFile);
			this.groupBoxTSARequest.Controls.Add(this.textBoxSaveTSRespFile);
			this.groupBoxTSARequest.Controls.Add(this.buttonSaveTSRespFile);
			this.groupBoxTSARequest.Controls.Add(this.radioButtonTimeStampFile);
			this.groupBoxTSARequest.Controls.Add(this.textBoxLoadTSFile);
			this.groupBoxTSARequest.Location = new System.Drawing.Point(6, 211);
			this.groupBoxTSARequest.Name = "groupBoxTSARequest";
			this.groupBoxTSARequest.Size = new System.Drawing.Size(364, 181);
			this.groupBoxTSARequest.TabIndex = 48;
			this.groupBoxTSARequest.TabStop = false;
			this.groupBoxTSARequest.Text = "Request";
			// 
			// numericUpDownRequests
			// 
			this.numericUpDownRequests.Enabled = false;
			this.numericUpDownRequests.Increment = new decimal(new int[] {
            5,
            0,
            0,
            0});
			this.numericUpDownRequests.Location = new System.Drawing.Point(150, 146);
			this.numericUpDownRequests.Maximum = new decimal(new int[] {
            100000000,
            0,
            0,
            0});
			this.numericUpDownRequests.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.numericUpDownRequests.Name = "numericUpDownRequests";
			this.numericUpDownRequests.Size = new System.Drawing.Size(103, 20);
			this.numericUpDownRequests.TabIndex = 50;
			this.numericUpDownRequests.ThousandsSeparator = true;
			this.numericUpDownRequests.Value = new decimal(new int[] {
            10,
            0,
            0,
            0});
			// 
			// checkBoxSendMultipleRequests
			// 
			this.checkBoxSendMultipleRequests.AutoSize = true;
			this.checkBoxSendMultipleRequests.Location = new System.Drawing.Point(9, 147);
			this.checkBoxSendMultipleRequests.Name = "checkBoxSendMultipleRequests";
			this.checkBoxSendMultipleRequests.Size = new System.Drawing.Size(135, 17);
			this.checkBoxSendMultipleRequests.TabIndex = 49;
			this.checkBoxSendMultipleRequests.Text = "Send multiple requests:";
			this.checkBoxSendMultipleRequests.UseVisualStyleBackColor = true;
			this.checkBoxSendMultipleRequests.CheckedChanged += new System.EventHandler(this.manageInterfaceEvent);
			// 
			// buttonRestoreDefaults
			// 
			this.buttonRestoreDefaults.Location = new System.Drawing.Point(15, 398);
			this.buttonRestoreDefaults.Name = "buttonRestoreDefaults";
			this.buttonRestoreDefaults.Size = new System.Drawing.Size(109, 23);
			this.buttonRestoreDefaults.TabIndex = 51;
			this.buttonRestoreDefaults.Text = "Restore Defaults";
			this.buttonRestoreDefaults.UseVisualStyleBackColor = true;
			this.buttonRestoreDefaults.Click += new System.EventHandler(this.buttonRestoreDefaults_Click);
			// 
			// tabControl1
			// 
			this.tabControl1.Controls.Add(this.tabPage1);
			this.tabControl1.Controls.Add(this.tabPage2);
			this.tabControl1.Location = new System.Drawing.Point(12, 12);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size(716, 471);
			this.tabControl1.TabIndex = 52;
			// 
			// tabPage1
			// 
			this.tabPage1.Controls.Add(this.groupBoxTSASettings);
			this.tabPage1.Controls.Add(this.buttonRestoreDefaults);
			this.tabPage1.Controls.Add(this.groupBoxTSARequest);
			this.tabPage1.Controls.Add(this.groupBoxInformation);
			this.tabPage1.Controls.Add(this.buttonQuit);
			this.tabPage1.Controls.Add(this.buttonRunTheTest);
			this.tabPage1.Location = new System.Drawing.Point(4, 22);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
			this.tabPage1.Size = new System.Drawing.Size(708, 445);
			this.tabPage1.TabIndex = 0;
			this.tabPage1.Text = "Time Stamp Client";
			this.tabPage1.UseVisualStyleBackColor = true;
			// 
			// tabPage2
			// 
			this.tabPage2.Controls.Add(this.button2);
			this.tabPage2.Controls.Add(this.groupBox3);
			this.tabPage2.Controls.Add(this.groupBox2);
			this.tabPage2.Controls.Add(this.groupBox1);
			this.tabPage2.Controls.Add(this.buttonCheckTSAResponse);
			this.tabPage2.Location = new System.Drawing.Point(4, 22);
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
			this.tabPage2.Size = new System.Drawing.Size(708, 445);
			this.tabPage2.TabIndex = 1;
			this.tabPage2.Text = "Time Stamp Verifier";
			this.tabPage2.UseVisualStyleBackColor = true;
			// 
			// button2
			// 
			this.button2.Location = new System.Drawing.Point(638, 398);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(48, 23);
			this.button2.TabIndex = 57;
			this.button2.Text = "Exit";
			this.button2.UseVisualStyleBackColor = true;
			this.button2.Click += new System.EventHandler(this.buttonQuit_Click);
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.labelResultTSA);
			this.groupBox3.Location = new System.Drawing.Point(6, 210);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(696, 182);
			this.groupBox3.TabIndex = 55;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Tiemstamp Verification Result";
			// 
			// labelResultTSA
			// 
			this.labelResultTSA.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.labelResultTSA.Location = new System.Drawing.Point(6, 13);
			this.labelResultTSA.Name = "labelResultTSA";
			this.labelResultTSA.Size = new System.Drawing.Size(684, 164);
			this.labelResultTSA.TabIndex = 1;
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.labelTSAInfoTSA);
			this.groupBox2.Location = new System.Drawing.Point(376, 6);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(326, 198);
			this.groupBox2.TabIndex = 54;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Time Stamp Response Information";
			// 
			// labelTSAInfoTSA
			// 
			this.labelTSAInfoTSA.Location = new System.Drawing.Point(6, 16);
			this.labelTSAInfoTSA.Name = "labelTSAInfoTSA";
			this.labelTSAInfoTSA.Size = new System.Drawing.Size(314, 173);
			this.labelTSAInfoTSA.TabIndex = 0;
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Controls.Add(this.textBoxTimeStampResponse);
			this.groupBox1.Controls.Add(this.labelDigitallySign);
			this.groupBox1.Controls.Add(this.buttonSelectTheTimeStampResponse);
			this.groupBox1.Controls.Add(this.buttonSelectOriginalDocument);
			this.groupBox1.Controls.Add(this.textBoxOriginalDocument);
			this.groupBox1.Location = new System.Drawing.Point(6, 6);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(364, 198);
			this.groupBox1.TabIndex = 53;
			this.groupBox1.TabStop = false;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(6, 119);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(201, 13);
			this.label1.TabIndex = 20;
			this.label1.Text = "Select the associated timestamp file (.tsr):";
			// 
			// textBoxTimeStampResponse
			// 
			this.textBoxTimeStampResponse.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.textBoxTimeStampResponse.Location = new System.Drawing.Point(53, 146);
			this.textBoxTimeStampResponse.Name = "textBoxTimeStampResponse";
			this.textBoxTimeStampResponse.Size = new System.Drawing.Size(305, 20);
			this.textBoxTimeStampResponse.TabIndex = 19;
			// 
			// labelDigitallySign
			// 
			this.labelDigitallySign.AutoSize = true;
			this.labelDigitallySign.Location = new System.Drawing.Point(6, 42);
			this.labelDigitallySign.Name = "labelDigitallySign";
			this.labelDigitallySign.Size = new System.Drawing.Size(110, 13);
			this.labelDigitallySign.TabIndex = 11;
			this.labelDigitallySign.Text = "Select the original file:";
			// 
			// buttonSelectTheTimeStampResponse
			// 
			this.buttonSelectTheTimeStampResponse.Location = new System.Drawing.Point(15, 145);
			this.buttonSelectTheTimeStampResponse.Name = "buttonSelectTheTimeStampResponse";
			this.buttonSelectTheTimeStampResponse.Size = new System.Drawing.Size(32, 20);
			this.buttonSelectTheTimeStampResponse.TabIndex = 15;
			this.buttonSelectTheTimeStampResponse.Text = "...";
			this.buttonSelectTheTimeStampResponse.UseVisualStyleBackColor = true;
			this.buttonSelectTheTimeStampResponse.Click += new System.EventHandler(this.buttonSelectTheTimeStampResponse_Click);
			// 
			// buttonSelectOriginalDocument
			// 
			this.buttonSelectOriginalDocument.Location = new System.Drawing.Point(15, 64);
			this.buttonSelectOriginalDocument.Name = "buttonSelectOriginalDocument";
			this.buttonSelectOriginalDocument.Size = new System.Drawing.Size(32, 20);
			this.buttonSelectOriginalDocument.TabIndex = 15;
			this.buttonSelectOriginalDocument.Text = "...";
			this.buttonSelectOriginalDocument.UseVisualStyleBackColor = true;
			this.buttonSelectOriginalDocument.Click += new System.EventHandler(this.buttonOriginalDocument_Click);
			// 
			// textBoxOriginalDocument
			// 
			this.textBoxOriginalDocument.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.textBoxOriginalDocument.Location = new System.Drawing.Point(53, 64);
			this.textBoxOriginalDocument.Name = "textBoxOriginalDocument";
			this.textBoxOriginalDocument.Size = new System.Drawing.Size(305, 20);
			this.textBoxOriginalDocument.TabIndex = 16;
			// 
			// buttonCheckTSAResponse
			// 
			this.buttonCheckTSAResponse.Location = new System.Drawing.Point(524, 398);
			this.buttonCheckTSAResponse.Name = "buttonCheckTSAResponse";
			this.buttonCheckTSAResponse.Size = new System.Drawing.Size(108, 23);
			this.buttonCheckTSAResponse.TabIndex = 52;
			this.buttonCheckTSAResponse.Text = "Timestamp Check";
			this.buttonCheckTSAResponse.UseVisualStyleBackColor = true;
			this.buttonCheckTSAResponse.Click += new System.EventHandler(this.buttonCheckTSAResponse_Click);
			// 
			// TimeStampClient
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.ClientSize = new System.Drawing.Size(737, 495);
			this.Controls.Add(this.tabControl1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "TimeStampClient";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Time Stamp Client and Verifier";
			this.groupBoxTSASettings.ResumeLayout(false);
			this.groupBoxTSASettings.PerformLayout();
			this.groupBoxInformation.ResumeLayout(false);
			this.groupBoxTSARequest.ResumeLayout(false);
			this.groupBoxTSARequest.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownRequests)).EndInit();
			this.tabControl1.ResumeLayout(false);
			this.tabPage1.ResumeLayout(false);
			this.tabPage2.ResumeLayout(false);
			this.groupBox3.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion

		private System.Windows.Forms.Button buttonQuit;
		private System.Windows.Forms.ToolStripStatusLabel labelDateTimeNow;
		private System.Windows.Forms.ToolStripStatusLabel labelUptime;
		private System.Windows.Forms.GroupBox groupBoxTSASettings;
		private System.Windows.Forms.TextBox textBoxTsaUrl;
		private System.Windows.Forms.Label labelTSAServerURL;
		private System.Windows.Forms.CheckBox checkBoxSaveTSRespFile;
		private System.Windows.Forms.TextBox textBoxSaveTSRespFile;
		private System.Windows.Forms.RadioButton radioButtonSendRandomTSR;
		private System.Windows.Forms.Button buttonSaveTSRespFile;
		private System.Windows.Forms.Button buttonSelectTimeStampFile;
		private System.Windows.Forms.RadioButton radioButtonTimeStampFile;
		private System.Windows.Forms.TextBox textBoxLoadTSFile;
		private System.Windows.Forms.ComboBox comboBoxHashAlgorithm;
		private System.Windows.Forms.Label labelTSAHashAlgorithm;
		private System.Windows.Forms.CheckBox checkBoxIncludeNonce;
		private System.Windows.Forms.TextBox textBoxPolicyOid;
		private System.Windows.Forms.CheckBox checkBoxRequiresPolicyOid;
		private System.Windows.Forms.TextBox textBoxPassword;
		private System.Windows.Forms.Label labelPassword;
		private System.Windows.Forms.TextBox textBoxUsername;
		private System.Windows.Forms.Label labelUsername;
		private System.Windows.Forms.CheckBox checkBoxRequiresAuthentication;
		private System.Windows.Forms.GroupBox groupBoxTSARequest;
		private System.Windows.Forms.Button buttonRunTheTest;
		private System.Windows.Forms.GroupBox groupBoxInformation;
		private System.Windows.Forms.Label labelInfo;
		private System.Windows.Forms.NumericUpDown numericUpDownRequests;
		private System.Windows.Forms.CheckBox checkBoxSendMultipleRequests;
		private System.Windows.Forms.Button buttonRestoreDefaults;
		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabPage1;
		private System.Windows.Forms.TabPage tabPage2;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.Label labelResultTSA;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Label labelTSAInfoTSA;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox textBoxTimeStampResponse;
		private System.Windows.Forms.Label labelDigitallySign;
		private System.Windows.Forms.Button buttonSelectTheTimeStampResponse;
		private System.Windows.Forms.Button buttonSelectOriginalDocument;
		private System.Windows.Forms.TextBox textBoxOriginalDocument;
		private System.Windows.Forms.Button buttonCheckTSAResponse;
	}
}

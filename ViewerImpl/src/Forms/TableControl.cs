/*
 * Hosts the result browser for one analysis: a tabbed WinForms control whose table views are
 * filled from ".ser" files in the combined-data folder, and whose tool strips link the tables to
 * each other and to the spectrum, map and sequence viewers. The control starts empty. The host
 * assigns ViewerMainPanel and SequenceWindow and then calls SetResultTables, which adds one site
 * tab per internal modification, loads each table, wires the selection handlers and buttons, and
 * initialises the sequence window. Navigation between tables reads ID columns from the selected
 * rows and restricts another view to those rows. Spectrum display instead gathers (raw file, scan
 * index, precursor) triples and passes them to the main panel. The site arrays, the menu-item
 * arrays and the modification list share one index per modification.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BasicLib.Forms.Table;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Evidence;
using MaxQuant2.Table;
using MsLib.Data;
using MsLib.Fragment;
using MsLib.Mol;
using Utils;
using ViewerImpl.Export;
using ViewerImpl.Sequence;

namespace ViewerImpl.Forms
{
	/// <summary>
	/// Control for table representation of the data including a direct view of the data as well as gridviews and tabs. 
	/// </summary>
	public class TableControl : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// Protein sequences read from the "ps" folder of the results. It stays null until
		/// SetResultTables runs, and it is passed along with every sequence window update,
		/// including the calls that clear the window.
		/// </summary>
		private ProteinSet proteinSet;
		/// <summary>
		/// One table model per internal modification, indexed like siteViews. An entry stays null
		/// if building its SiteTable throws, and that page then shows no data.
		/// </summary>
		private VirtualDataTable[] siteTables;
		/// <summary>
		/// Null until SetResultTables has added the site pages. RefreshMe uses the null value to
		/// tell that nothing has been loaded yet.
		/// </summary>
		private TableView[] siteViews;
		private ToolStrip[] siteToolStrips;
		/// <summary>
		/// Both models are kept in fields when their files load. The selection readers still go
		/// through msmsGridView.TableModel and msmsScansGridView.TableModel rather than these
		/// fields.
		/// </summary>
		private VirtualDataTable msmsTable, msmsScansTable;
		private VirtualDataTable proteinGroupTable;
		/// <summary>
		/// One entry per site page, filled in SetSiteTables. On each page the three items act as a
		/// radio group, and WhichMs2SpectrumFromSite reads them to choose the spectrum mode.
		/// </summary>
		private ToolStripMenuItem[] bestIdentifiedItem, bestLocalizedItem, noneItem;
		/// <summary>
		/// Per-page toggle that decides whether a site selection also drives the protein group
		/// selection and the sequence window.
		/// </summary>
		private ToolStripButton[] displayProtSeqItem;
		/// <summary>
		/// Kept from SetResultTables so that ShowEvidence can turn an evidence's raw file index
		/// into a file name.
		/// </summary>
		private MaxQuantParams mqpar;
		private TabPage identificationsTab;
		private TabControl identificationsTabControl;
		private TabPage proteinGroupsTabPage;
		private TableView proteinGroupsGridView;
		private TabPage peptideSequencesTabPage;
		private TableView peptidesGridView;
		private TabPage peptideModTabPage;
		private TableView modifiedPeptidesGridView;
		private TabPage evidenceTabPage;
		private TableView evidenceGridView;
		private TabPage msmsTabPage;
		private TableView msmsGridView;
		private TabPage aifMsmsTabPage;
		private TableView aifMsmsGridView;
		private TabControl resultTabControl;
		private TabPage scansTab;
		private TabControl tabControl1;
		private TabPage tabPage1;
		private TabPage tabPage2;
		private TableView msScansGridView;
		private TableView msmsScansGridView;
		private TabPage featuresTab;
		private System.Windows.Forms.TabControl tabControl2;
		private TabPage tabPage4;
		private TabPage metadataTab;
		private TableView allFeaturesTableView;
		private ToolStrip toolStrip1;
		private ToolStripButton displayMs1Button;
		private ToolStripButton displayMs2Button;
		private ToolStrip toolStrip3;
		private ToolStripButton exportButton;
		private ToolStripButton copyPeakListButton;
		private ToolStripButton exportPeakListButton;
		private ToolStripSeparator toolStripSeparator1;
		private ToolStripButton showMsmsFromMsmsScansButton;
		private ToolStrip toolStrip2;
		private ToolStrip toolStrip4;
		private ToolStrip toolStrip5;
		private ToolStrip toolStrip6;
		private ToolStrip toolStrip7;
		private ToolStrip toolStrip8;
		private ToolStripButton showProteinSequencesButton;
		private ToolStripSeparator toolStripSeparator2;
		private ToolStripButton showPeptideFromProteinGroupButton;
		private ToolStripButton showModPeptideFromProteinGroupButton;
		private ToolStripButton showEvidenceFromProteinGroupButton;
		private ToolStripButton showMsmsFromProteinGroupButton;
		private ToolStripButton peptideDisplayBestMsmsButton;
		private ToolStripButton showProteinGrouFromPeptideButton;
		private ToolStripButton showModPepFromPeptideButton;
		private ToolStripButton showEvidenceFromPeptideButton;
		private ToolStripButton modpepDisplayBestMsmsButton;
		private ToolStripButton showProteinGroupFromModpepButton;
		private ToolStripButton showPeptideFromModpepButton;
		private ToolStripButton showEvidenceFromModpepButton;
		private ToolStripButton showMsmsFromPeptideButton;
		private ToolStripSeparator toolStripSeparator3;
		private ToolStripButton showBestMsmsFromPeptideButton;
		private TableControlMetadata tableControlMetadata;

		private ToolStripSeparator toolStripSeparator4;
		private ToolStripButton showMsmsFromModpepButton;
		private ToolStripButton showBestMsmsFromModpepButton;
		private ToolStripButton evidenceDisplayBestMsmsButton;
		private ToolStripSeparator toolStripSeparator5;
		private ToolStripButton showInMapButton;
		private ToolStripButton showProteinGroupFromEvidenceButton;
		private ToolStripButton showPeptideFromEvidenceButton;
		private ToolStripButton showModpepFromEvidenceButton;
		private ToolStripButton showMsmsFromEvidenceButton;
		private ToolStripButton showBestMsmsFromProteinGroupButton;
		private ToolStripButton showBestMsmsFromEvidenceButton;
		private ToolStripButton displayMs2Button2;
		private ToolStripButton exportButton2;
		private ToolStripButton copyPeakListButton2;
		private ToolStripButton exportPeakListButton2;
		private ToolStripSeparator toolStripSeparator6;
		private ToolStripButton showProteinGroupFromMsmsButton;
		private ToolStripButton showPeptideFromMsmsButton;
		private ToolStripButton showModpepFromMsmsButton;
		private ToolStripButton showEvidenceFromMsmsButton;
		private ToolStrip toolStrip9;
		private TabPage tabPage3;
		private TableView matchedFeaturesTableView;
		private ToolStrip toolStrip10;
		/// <summary>
		/// Set by the host. Most handlers return or skip their work while it is null.
		/// ExportPeakList, CopyPeakList and ExportMsms call into it directly, so it must be
		/// assigned before those buttons are used.
		/// </summary>
		private ViewerMainPanel viewerMainPanel = null;

		public ViewerMainPanel ViewerMainPanel
		{
			get
			{
				return viewerMainPanel;
			}
			set
			{
				this.viewerMainPanel = value;
			}
		}

		/// <summary>
		/// Must be assigned before SetResultTables, which calls Init on it, and before any protein
		/// group selection reaches UpdateSequenceWindow.
		/// </summary>
		private SequenceWindow2 sequenceWindow = null;

		public SequenceWindow2 SequenceWindow
		{
			get
			{
				return sequenceWindow;
			}
			set
			{
				this.sequenceWindow = value;
			}
		}

		/// <summary>
		/// Assigned in SetResultTables after the site pages exist. ShowEvidence and the sequence
		/// window updates read it.
		/// </summary>
		private CombinedData combinedData = null;

		private CombinedData CombinedData
		{
			get
			{
				return combinedData;
			}
			set
			{
				this.combinedData = value;
			}
		}

		/// <summary>
		/// Designer container; Dispose releases it together with the control.
		/// </summary>
		private System.ComponentModel.IContainer components = null;


		/// <summary>
		/// Builds the fixed tabs and tool strips. No table has a model until SetResultTables is
		/// called.
		/// </summary>
		public TableControl()
		{
			InitializeComponent();
			// The AIF tab is hidden in the standard build. FillTables skips loading its table
			// under the same condition.
			aifMsmsTabPage.Visible = (BuildType.versionType != VersionType.StandardNormalFlow);
		}

		/// <summary>
		/// Forwards the per-group arrays together with the current CombinedData. The five arrays
		/// must have one entry per protein group, in the same order, and empty arrays clear the
		/// display.
		/// </summary>
		private void UpdateSequenceWindow(int[] groupIndices, string[][] proteinIds, int[][] pepIds, bool[][] razor, int[][] proteinLengths, ProteinSet proteinSet1)
		{
			SequenceWindow.UpdateSequenceDisplay(groupIndices, proteinIds, pepIds, razor, proteinLengths, proteinSet1, CombinedData);
		}

		/// <summary>
		/// Sets data in tables. Called after loading CombinedData and MaxQuantParams.
		/// </summary>
		public void SetResultTables(CombinedData cData, MaxQuantParams mqpar1)
		{
			// Nothing is built unless both inputs are present, so the tables keep their empty
			// designer state when loading fails.
			if (cData == null || mqpar1 == null)
			{
				return;
			}
			// Without the variable modification list the site tabs cannot be built, so the control
			// stays empty rather than half filled.
			if (cData.AllVarMods == null)
			{
				return;
			}
			// Site tab pages must exist before FillTables, because each Set*Table call adds one
			// "sites" button per modification and indexes siteViews with the same position as
			// mods.
			AddSiteTabPages(cData);
			// The private field is set only after AddSiteTabPages, which takes cData directly and
			// does not read the property.
			CombinedData = cData;
			this.mqpar = mqpar1;
			// Protein sequences are read from the "ps" folder under the results folder, so they
			// share the folder that holds the ".ser" table files.
			proteinSet = new ProteinSet(cData.Folder + "\\ps");
			// FillTables wires every view and button, and it relies on siteViews already holding
			// one view per modification.
			FillTables(cData, mqpar1);
			// The sequence window is set up only after the tables are filled, and it needs a
			// SequenceWindow assigned beforehand.
			SequenceWindow.Init(CombinedData.GetAllFeatureTypes());

			// Invalidate(true) repaints the child controls too, so the new tabs and tables show
			// without waiting for a resize.
			this.Invalidate(true);
		}

		/// <summary>
		/// Builds one site tab per internal modification. The three arrays are sized by the
		/// modification count and share one index, so position i in siteTables, siteViews and
		/// siteToolStrips always refers to the same modification.
		/// </summary>
		private void AddSiteTabPages(CombinedData combinedData)
		{
			// FillTables calls GetInternalModifications again. Both calls must return the same
			// names in the same order, or a "sites" button would point at the wrong site view.
			string[] mods = combinedData.GetInternalModifications();
			siteTables = new VirtualDataTable[mods.Length];
			siteViews = new TableView[mods.Length];
			siteToolStrips = new ToolStrip[mods.Length];
			// With an empty modification list, all three arrays have length zero, no site tab is
			// added, and later loops over them do nothing.
			for (int i = 0; i < mods.Length; i++)
			{
				// The index doubles as the tab page's TabIndex, and the out argument fills the
				// matching slot of siteToolStrips.
				siteViews[i] = AddTabPage(mods[i], i, out siteToolStrips[i]);
			}
		}

		/// <summary>
		/// Adds one site tab page holding a table view and its tool strip, and hands back the view.
		/// The tool strip comes back through the out parameter so the caller can fill it with
		/// buttons later.
		/// </summary>
		private TableView AddTabPage(string mod, int index, out ToolStrip toolStrip)
		{
			// The page and the view are created fresh for each modification. Their names and
			// captions are set to the modification name itself.
			TabPage tabPage = new TabPage();
			TableView table = new TableView();
			// Layout is suspended while the page is filled and resumed without forcing a layout
			// pass, the same way the designer code does it.
			tabPage.SuspendLayout();
			// The page is appended to the identifications tab control, so site tabs come after the
			// designer's pages, including the AIF MS/MS page.
			identificationsTabControl.Controls.Add(tabPage);
			// The strip starts empty. SetSiteTables adds the spectrum menu, the protein sequence
			// toggle and the jump buttons to it later.
			toolStrip = new ToolStrip()
			{
				Location = new System.Drawing.Point(0, 0),
				Name = "toolStrip",
				Size = new System.Drawing.Size(778, 25),
				TabIndex = 1,
				Text = "toolStrip"
			};
			// The table is added before the tool strip so that, with the table docked to Fill, the
			// strip keeps the top row and the table takes what is left.
			tabPage.Controls.Add(table);
			tabPage.Controls.Add(toolStrip);
			// The location and size match the designer's tab page layout. Docking resizes the view
			// once the page is shown.
			tabPage.Location = new System.Drawing.Point(4, 22);
			tabPage.Name = mod;
			tabPage.Size = new System.Drawing.Size(743, 314);
			tabPage.TabIndex = index;
			tabPage.Text = mod;
			tabPage.UseVisualStyleBackColor = true;
			// Fill docking makes the view take the page area that the top-docked tool strip
			// leaves.
			table.Dock = System.Windows.Forms.DockStyle.Fill;
			table.Location = new System.Drawing.Point(0, 0);
			table.Name = mod;
			table.Size = new System.Drawing.Size(743, 314);
			table.TabIndex = index;
			// Passing false resumes layout without forcing an immediate layout pass.
			tabPage.ResumeLayout(false);
			return table;
		}

		/// <summary>
		/// Each Set*Table method loads its table only when its ".ser" file exists. If the file is
		/// missing or loading throws, the view keeps a null TableModel and no error is shown, but
		/// the selection handler and the site buttons are still wired up.
		/// </summary>
		private void SetProteinGroupTable(CombinedData cData, IList<string> mods, MaxQuantParams mqpar)
		{
			// The catch below swallows every exception from construction and column setup, so a
			// corrupt file leaves the view empty without a message.
			try
			{
				if (System.IO.File.Exists(cData.Folder + "\\proteinGroups.ser"))
				{
					// The model is kept in proteinGroupTable as well as being set on the view.
					proteinGroupTable = new ProteinGroupTable(cData);
					// Columns are added to the already constructed model, and the set depends on
					// the loaded parameters.
					ProteinGroupTable.CreateColumns(proteinGroupTable, cData, mqpar);
					proteinGroupsGridView.TableModel = proteinGroupTable;
				}
			}
			catch (Exception)
			{
			}

			// This handler is attached whether or not a model was loaded, so it runs even when the
			// table is empty.
			proteinGroupsGridView.SelectionChanged += (sender, e) => ProteinGroupsTableSelectionChanged();
			// The site buttons rely on siteViews being filled already and on mods having the same
			// order and length as siteViews.
			for (int i = 0; i < mods.Count; i++)
			{
				// With two modifications, two buttons are appended after the designer buttons.
				// Button i reads the "<mod> site IDs" column of the selected protein groups and
				// shows those rows in siteViews[i].
				toolStrip2.Items.Add(GetShowButton(mods[i] + " sites", proteinGroupsGridView, mods[i] + " site IDs", siteViews[i]));
			}
		}

		/// <summary>
		/// Loads peptides.ser using the same pattern as the protein groups. The model lives only in
		/// the view, because no field keeps it.
		/// </summary>
		private void SetPeptideTable(CombinedData cData, IList<string> mods, MaxQuantParams mqpar)
		{
			try
			{
				if (System.IO.File.Exists(cData.Folder + "\\peptides.ser"))
				{
					VirtualDataTable peptideTable = new PeptideTable(cData);
					PeptideTable.CreateColumns(peptideTable, cData, mqpar);
					peptidesGridView.TableModel = peptideTable;
				}
			}
			catch (Exception)
			{
			}

			// The handler shows the best spectrum of the selected peptides, but only while the
			// peptide "Display best spectrum" toggle is checked.
			peptidesGridView.SelectionChanged += (sender, e) => PeptideGridViewSelectionChanged();
			for (int i = 0; i < mods.Count; i++)
			{
				// The site buttons go to toolStrip4, after the designer's peptide buttons.
				toolStrip4.Items.Add(GetShowButton(mods[i] + " sites", peptidesGridView, mods[i] + " site IDs", siteViews[i]));
			}
		}

		/// <summary>
		/// Loads modificationSpecificPeptides.ser; the same rules as for the other Set*Table
		/// methods apply.
		/// </summary>
		private void SetModifiedPeptideTable(CombinedData cData, IList<string> mods, MaxQuantParams mqpar)
		{
			try
			{
				if (System.IO.File.Exists(cData.Folder + "\\modificationSpecificPeptides.ser"))
				{
					VirtualDataTable modifiedPepTable = new ModificationSpecificPeptideTable(cData);
					ModificationSpecificPeptideTable.CreateColumns(modifiedPepTable, cData, mqpar);
					modifiedPeptidesGridView.TableModel = modifiedPepTable;
				}
			}
			catch (Exception)
			{
			}
			// The handler resolves "Best MS/MS" of the selected rows through the MS/MS table,
			// gated by its own toggle.
			modifiedPeptidesGridView.SelectionChanged += (sender, e) => ModPeptideGridViewSelectionChanged();
			for (int i = 0; i < mods.Count; i++)
			{
				toolStrip5.Items.Add(GetShowButton(mods[i] + " sites", modifiedPeptidesGridView, mods[i] + " site IDs", siteViews[i]));
			}
		}

		/// <summary>
		/// Loads evidence.ser into the evidence view, then wires the selection handler and the site
		/// buttons to toolStrip6.
		/// </summary>
		private void SetEvidenceTable(CombinedData cData, IList<string> mods, MaxQuantParams mqpar)
		{
			try
			{
				if (System.IO.File.Exists(cData.Folder + "\\evidence.ser"))
				{
					VirtualDataTable evidenceTable = new EvidenceTable(cData);
					EvidenceTable.CreateColumns(evidenceTable, cData, mqpar);
					evidenceGridView.TableModel = evidenceTable;
				}
			}
			catch (Exception)
			{
			}
			// The evidence handler can both show spectra and show the first selected evidence in
			// the map, each under its own toggle.
			evidenceGridView.SelectionChanged += (sender, e) => EvidenceGridViewSelectionChanged();
			for (int i = 0; i < mods.Count; i++)
			{
				toolStrip6.Items.Add(GetShowButton(mods[i] + " sites", evidenceGridView, mods[i] + " site IDs", siteViews[i]));
			}
		}

		/// <summary>
		/// The MS/MS column set is built from the combined data alone, without parameters.
		/// </summary>
		private void SetMsmsTable(CombinedData cData, IList<String> mods)
		{
			try
			{
				if (System.IO.File.Exists(cData.Folder + "\\msms.ser"))
				{
					// Kept in msmsTable; the spectrum lookups read the same model back through
					// msmsGridView.TableModel.
					msmsTable = new MsmsTable(cData);
					MsmsTable.CreateColumns(msmsTable, cData);
					msmsGridView.TableModel = msmsTable;
				}
			}
			catch (Exception)
			{
			}
			// Unlike the other views, this one subscribes with a method group, which also matches
			// the signature DisplayMs2Button2Click uses.
			msmsGridView.SelectionChanged += MsmsGridViewSelectionChanged;
			// The site buttons go to toolStrip7, after the designer's MS/MS buttons.
			for (int i = 0; i < mods.Count; i++)
			{
				toolStrip7.Items.Add(GetShowButton(mods[i] + " sites", msmsGridView, mods[i] + " site IDs", siteViews[i]));
			}
		}

		/// <summary>
		/// The AIF table is built only in non-standard builds; FillTables checks that condition,
		/// and it matches the visibility rule set for the tab in the constructor.
		/// </summary>
		private void SetAifMsmsTable(CombinedData cData, IList<string> mods)
		{
			// Only the model is set here. No selection handler and no buttons are attached to the
			// AIF view.
			try
			{
				if (System.IO.File.Exists(cData.Folder + "\\aifMsms.ser"))
				{
					VirtualDataTable aifMsmsTable = new AifMsmsTable(cData);
					AifMsmsTable.CreateColumns(aifMsmsTable, cData);
					aifMsmsGridView.TableModel = aifMsmsTable;
				}
			}
			catch (Exception)
			{
			}
		}


		/// <summary>
		/// Fills the "All features" view. The model is titled "Unmatched Peptides", and no
		/// selection handler or buttons are wired to it.
		/// </summary>
		private void SetAllPeptidesTable(CombinedData cData, MaxQuantParams mqpar1)
		{
			try
			{
				if (System.IO.File.Exists(cData.Folder + "\\allPeptides.ser"))
				{
					// The amino acid letters from the combined data are turned into AminoAcid
					// objects before the column set is built, since that column set depends on
					// them.
					AminoAcid[] aas = AminoAcid.FromLetters(cData.AllAas);
					// The model gets a title string along with the combined data, which the other
					// identification tables do not take.
					VirtualDataTable allPeptidesTable = new AllPeptidesTable("Unmatched Peptides", cData);
					AllPeptidesTable.CreateColumns(allPeptidesTable, cData, aas, mqpar1);
					allFeaturesTableView.TableModel = allPeptidesTable;
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Loads msScans.ser into the MS scans view. Its selection feeds SelectMs1 rather than
		/// SelectMs2.
		/// </summary>
		private void SetMsScansTable(CombinedData cData, MaxQuantParams mqpar1)
		{
			try
			{
				if (System.IO.File.Exists(cData.Folder + "\\msScans.ser"))
				{
					VirtualDataTable allMsScansTable = new MsScansTable("MsScans", cData);
					MsScansTable.CreateColumns(allMsScansTable, cData, mqpar1);
					msScansGridView.TableModel = allMsScansTable;
					// The MS scans handler is attached only when the file exists, so with no
					// msScans.ser there is no selection handler at all.
					msScansGridView.SelectionChanged += MsScansGridViewSelectionChanged;
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Loads msmsScans.ser. Unlike the MS scans table, the handler below is attached whether or
		/// not the file exists.
		/// </summary>
		private void SetMsMsScansTable(CombinedData cData, MaxQuantParams mqpar1)
		{
			try
			{
				if (System.IO.File.Exists(cData.Folder + "\\msmsScans.ser"))
				{
					// Kept in the msmsScansTable field as well as set on the view.
					msmsScansTable = new MsmsScansTable("MsmsScans", cData);
					MsmsScansTable.CreateColumns(msmsScansTable, cData, mqpar1);
					msmsScansGridView.TableModel = msmsScansTable;
				}
			}
			catch (Exception)
			{
			}
			// The handler passes the selected scans to the main panel only while displayMs2Button
			// is checked.
			msmsScansGridView.SelectionChanged += (sender, e) => MsmsScansGridViewSelectionChanged();
		}

		/// <summary>
		/// Builds the model, selection handler and tool strip for each site tab. Errors while
		/// building a model are caught per page, so one failing modification leaves its own view
		/// empty but still gets its buttons, and the other pages are unaffected.
		/// </summary>
		private void SetSiteTables(CombinedData cData, IList<string> mods, MaxQuantParams mqpar1)
		{
			// These arrays are sized by siteViews.Length, which equals the number of modifications
			// from AddSiteTabPages, so index iPage is valid for mods as well.
			bestIdentifiedItem = new ToolStripMenuItem[siteViews.Length];
			bestLocalizedItem = new ToolStripMenuItem[siteViews.Length];
			noneItem = new ToolStripMenuItem[siteViews.Length];
			displayProtSeqItem = new ToolStripButton[siteViews.Length];
			// Each pass builds one page's model and handler inside the try, then its tool strip
			// outside it.
			for (int iPage = 0; iPage < siteViews.Length; iPage++)
			{
				// Each lambda needs its own copy of the loop index; capturing iPage directly would
				// give every handler the same index in older compilers, and i1 and i2 are those
				// copies.
				int i1 = iPage;
				int i2 = iPage;
				try
				{
					// The site table receives the modification name and its page index.
					siteTables[iPage] = new SiteTable(cData, mods[iPage], iPage);
					// The last argument asks the parameters whether this modification is an LFQ
					// occupancy modification, and the column set depends on that answer.
					SiteTable.CreateColumns(siteTables[iPage], cData, mods[iPage], mqpar1, mqpar1.IsLfqOccModification(mods[iPage]));
					siteViews[iPage].TableModel = siteTables[iPage];
					// 47 matches the header height the designer gives the fixed views.
					siteViews[iPage].ColumnHeaderHeight = 47;
					// On a site selection, the chosen spectrum mode decides which MS/MS ID column
					// feeds the spectrum viewer. Then the protein sequence toggle either moves the
					// protein group selection to the linked groups or clears the sequence window.
					siteViews[i2].SelectionChanged += (o, args) =>
					{
						// In None mode no spectrum is requested; the protein sequence branch below
						// still runs.
						if (WhichMs2SpectrumFromSite(i2) != ShowMsmsFromSite.None)
						{
							if (ViewerMainPanel != null)
							{
								// These ID columns hold row indices into the MS/MS table, which is
								// why GetMsmsGridViewSelection reads them as rows of msmsGridView.
								int[] ids = GetSelectedIds(siteViews[i2], WhichMs2SpectrumFromSite(i2) == ShowMsmsFromSite.BestIdentified ? "Best score MS/MS ID" : "Best localization MS/MS ID");
								// Best identified reads "Best score MS/MS ID" and Best localized
								// reads "Best localization MS/MS ID". The resulting rows are
								// grouped by raw file before they go to the main panel.
								ViewerMainPanel.SelectMs2(GetMsmsGridViewSelection(ids));
							}
						}
						// displayProtSeqItem[i2] is assigned later in this same loop pass. The
						// handler reads it only when a selection changes, and by then the entry
						// exists.
						if(displayProtSeqItem[i2].Checked)
						{ 
							// ProteinGroupsTableSelectionChanged returns early while the protein
							// groups "Show protein sequences" button is off, so the sequence
							// window follows a site selection only when both toggles are checked.
							int[] ids = GetSelectedIds(siteViews[i2], "Protein group IDs");
							// The selected protein group rows change, and the view moves to them.
							// Selected sites without protein group IDs give an empty selection.
							proteinGroupsGridView.SetSelectedRowsAndMove(ids);
							// SetSelectedRowsAndMove may not raise the protein group selection
							// event, so the sequence window is updated here explicitly.
							ProteinGroupsTableSelectionChanged();
							}
						else
						{
							// Clearing the window needs a main panel, which is the same condition
							// ProteinGroupsTableSelectionChanged checks before it updates.
							if (ViewerMainPanel != null)
							{
								// Empty arrays clear the sequence window. The same call is made
								// when the protein sequence toggle is switched off.
								UpdateSequenceWindow(new int[0], new string[0][], new int[0][], new bool[0][], new int[0][], proteinSet);
							}
						}
					};
				}
				catch (Exception)
				{
				}

				// The three menu items below behave like radio buttons. Each click handler returns
				// early if its item is already checked; otherwise it checks only itself and
				// refires the selection so the spectrum shown matches the new mode.
				ToolStripDropDownButton splitButton = new ToolStripDropDownButton()
				{
					DisplayStyle = ToolStripItemDisplayStyle.Image,
				};
				// "None" starts checked, so no spectrum is shown from a site table until the user
				// chooses a mode.
				noneItem[iPage] = new System.Windows.Forms.ToolStripMenuItem()
				{
					Checked = true,
					CheckState = System.Windows.Forms.CheckState.Checked,
					Name = "noneItem",
					Size = new System.Drawing.Size(160, 22),
					Text = "None"
				};
				// Best identified starts unchecked, so None is the only checked item on a new
				// page.
				bestIdentifiedItem[iPage] = new System.Windows.Forms.ToolStripMenuItem()
				{
					Checked = false,
					CheckState = System.Windows.Forms.CheckState.Unchecked,
					Name = "bestIdentifiedItem",
					Size = new System.Drawing.Size(160, 22),
					Text = "Best identified"
				};
				bestLocalizedItem[iPage] = new System.Windows.Forms.ToolStripMenuItem()
				{
					Checked = false,
					CheckState = System.Windows.Forms.CheckState.Unchecked,
					Name = "bestLocalizedItem",
					Size = new System.Drawing.Size(160, 22),
					Text = "Best localized"
				};
				// Handlers for the three mode items are attached here, and each captures i2 for
				// its page.
				bestLocalizedItem[iPage].Click += (sender, e) =>
				{
					if (bestLocalizedItem[i2].Checked)
					{
						return;
					}
					bestLocalizedItem[i2].Checked = true;
					bestIdentifiedItem[i2].Checked = false;
					noneItem[i2].Checked = false;
					// Firing the selection again reruns the handler above, so the displayed
					// spectrum switches to the new mode without a new click in the table.
					siteViews[i2].FireSelectionChange();
				};
				// Choosing None stops spectrum requests from this page. Firing the selection still
				// updates or clears the sequence window.
				noneItem[iPage].Click += (sender, e) =>
				{
					if (noneItem[i2].Checked)
					{
						return;
					}
					bestLocalizedItem[i2].Checked = false;
					bestIdentifiedItem[i2].Checked = false;
					noneItem[i2].Checked = true;
					siteViews[i2].FireSelectionChange();
				};
				// Attached through index i2, which equals iPage, so this is the same item that was
				// created above.
				bestIdentifiedItem[i2].Click += (sender, e) =>
				{
					if (bestIdentifiedItem[i2].Checked)
					{
						return;
					}
					bestLocalizedItem[i2].Checked = false;
					bestIdentifiedItem[i2].Checked = true;
					noneItem[i2].Checked = false;
					siteViews[i2].FireSelectionChange();
				};
				// The drop-down lists None, Best identified and Best localized in that order.
				splitButton.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
				noneItem[iPage],
				bestIdentifiedItem[iPage],
				bestLocalizedItem[iPage]});
				// The resource manager is created once per page and reused for the button images
				// below. Every button here uses the same image resource.
				System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TableControl));

				// The image comes from the resource file under the name of a designer button, so
				// site tool strips show the same icon as the protein group buttons.
				splitButton.Image = ((System.Drawing.Image)(resources.GetObject("showPeptideFromProteinGroupButton.Image")));
				splitButton.ImageTransparentColor = System.Drawing.Color.Magenta;
				splitButton.Name = "linesPointsStyleButton";
				splitButton.Size = new System.Drawing.Size(29, 22);
				splitButton.Text = "Display selected spectrum";
				// The mode drop-down is the first item on each site tool strip.
				siteToolStrips[iPage].Items.Add(splitButton);
			
				// This toggle starts checked, matching the default of the protein groups sequence
				// button. Its state is read only inside the selection handler, so the empty Click
				// handler leaves nothing to update.
				displayProtSeqItem[iPage] = new ToolStripButton()
				{
					Checked = true,
					CheckState = CheckState.Checked,
					Name = "displayProtSeqItem",
					Size = new System.Drawing.Size(23, 22),
					Text = "Show protein sequences"
				};
				// CheckOnClick flips the state on each click. Unlike
				// ShowProteinSequencesButtonClick, the change takes effect only at the next site
				// selection change.
				displayProtSeqItem[iPage].CheckOnClick = true;
				displayProtSeqItem[iPage].DisplayStyle = ToolStripItemDisplayStyle.Image;
				displayProtSeqItem[iPage].Image = ((System.Drawing.Image)(resources.GetObject("showPeptideFromProteinGroupButton.Image")));
				displayProtSeqItem[iPage].ImageTransparentColor = System.Drawing.Color.Magenta;
				displayProtSeqItem[iPage].Click += (sender, e) =>
				{
				};
				// The toggle follows the mode drop-down, and a separator then divides these two
				// from the jump buttons.
				siteToolStrips[iPage].Items.Add(displayProtSeqItem[iPage]);

				siteToolStrips[iPage].Items.Add(new ToolStripSeparator());

				// The buttons b1 to b7 jump from the selected sites to related rows. Each one
				// takes the named ID column of the site table and shows those rows in the target
				// view.
				ToolStripButton b1 = new ToolStripButton()
				{
					DisplayStyle = ToolStripItemDisplayStyle.Image,
					Image = ((System.Drawing.Image)(resources.GetObject("showPeptideFromProteinGroupButton.Image"))),
					ImageTransparentColor = System.Drawing.Color.Magenta,
					Name = "showProteinGrouFromPeptideButton",
					Size = new System.Drawing.Size(23, 22),
					Text = "Show in protein group table"
				};
				// Shows the protein groups listed in "Protein group IDs" of the selected sites. It
				// uses i1, which holds the same page index as i2.
				b1.Click += (sender, e) =>
				{
					TransferSelectedIds(siteViews[i1], "Protein group IDs", proteinGroupsGridView);
				};
				siteToolStrips[iPage].Items.Add(b1);
				ToolStripButton b2 = new ToolStripButton()
				{
					DisplayStyle = ToolStripItemDisplayStyle.Image,
					Image = ((System.Drawing.Image)(resources.GetObject("showPeptideFromProteinGroupButton.Image"))),
					ImageTransparentColor = System.Drawing.Color.Magenta,
					Name = "showProteinGrouFromPeptideButton",
					Size = new System.Drawing.Size(23, 22),
					Text = "Show in peptide table"
				};
				// Restricts the peptide view to the "Peptide IDs" of the selected sites.
				b2.Click += (sender, e) =>
				{
					TransferSelectedIds(siteViews[i1], "Peptide IDs", peptidesGridView);
				};
				siteToolStrips[iPage].Items.Add(b2);
				ToolStripButton b3 = new ToolStripButton()
				{
					DisplayStyle = ToolStripItemDisplayStyle.Image,
					Image = ((System.Drawing.Image)(resources.GetObject("showPeptideFromProteinGroupButton.Image"))),
					ImageTransparentColor = System.Drawing.Color.Magenta,
					Name = "showProteinGrouFromPeptideButton",
					Size = new System.Drawing.Size(23, 22),
					Text = "Show in modification specific peptide table"
				};
				// Restricts the modification-specific peptide view to "Mod. peptide IDs".
				b3.Click += (sender, e) =>
				{
					TransferSelectedIds(siteViews[i1], "Mod. peptide IDs", modifiedPeptidesGridView);
				};
				siteToolStrips[iPage].Items.Add(b3);
				ToolStripButton b4 = new ToolStripButton()
				{
					DisplayStyle = ToolStripItemDisplayStyle.Image,
					Image = ((System.Drawing.Image)(resources.GetObject("showPeptideFromProteinGroupButton.Image"))),
					ImageTransparentColor = System.Drawing.Color.Magenta,
					Name = "showProteinGrouFromPeptideButton",
					Size = new System.Drawing.Size(23, 22),
					Text = "Show in evidence table",
				};
				// Restricts the evidence view to "Evidence IDs".
				b4.Click += (sender, e) =>
				{
					TransferSelectedIds(siteViews[i1], "Evidence IDs", evidenceGridView);
				};
				siteToolStrips[iPage].Items.Add(b4);
				ToolStripButton b5 = new ToolStripButton()
				{
					DisplayStyle = ToolStripItemDisplayStyle.Image,
					Image = ((System.Drawing.Image)(resources.GetObject("showPeptideFromProteinGroupButton.Image"))),
					ImageTransparentColor = System.Drawing.Color.Magenta,
					Name = "showProteinGrouFromPeptideButton",
					Size = new System.Drawing.Size(23, 22),
					Text = "Show in msms table",
				};
				// Shows every MS/MS row listed in "MS/MS IDs" of the selected sites.
				b5.Click += (sender, e) =>
				{
					TransferSelectedIds(siteViews[i1], "MS/MS IDs", msmsGridView);
				};
				siteToolStrips[iPage].Items.Add(b5);
				ToolStripButton b6 = new ToolStripButton()
				{
					DisplayStyle = ToolStripItemDisplayStyle.Image,
					Image = ((System.Drawing.Image)(resources.GetObject("showPeptideFromProteinGroupButton.Image"))),
					ImageTransparentColor = System.Drawing.Color.Magenta,
					Name = "showProteinGrouFromPeptideButton",
					Size = new System.Drawing.Size(23, 22),
					Text = "Show best identified in msms table",
				};
				// Shows only the best score MS/MS row, the same column used by the Best identified
				// spectrum mode.
				b6.Click += (sender, e) =>
				{
					TransferSelectedIds(siteViews[i1], "Best score MS/MS ID", msmsGridView);
				};
				siteToolStrips[iPage].Items.Add(b6);
				ToolStripButton b7 = new ToolStripButton()
				{
					DisplayStyle = ToolStripItemDisplayStyle.Image,
					Image = ((System.Drawing.Image)(resources.GetObject("showPeptideFromProteinGroupButton.Image"))),
					ImageTransparentColor = System.Drawing.Color.Magenta,
					Name = "showProteinGrouFromPeptideButton",
					Size = new System.Drawing.Size(23, 22),
					Text = "Show best localized in msms table",
				};
				// Shows only the best localization MS/MS row, the same column used by the Best
				// localized spectrum mode.
				b7.Click += (sender, e) =>
				{
					TransferSelectedIds(siteViews[i1], "Best localization MS/MS ID", msmsGridView);
				};
				siteToolStrips[iPage].Items.Add(b7);
			}
		}

		/// <summary>
		/// Fills all tables with data. 
		/// </summary>
		private void FillTables(CombinedData cData, MaxQuantParams mqpar)
		{
			// The order matters. All the Set*Table calls before SetSiteTables add site buttons
			// that use siteViews, while SetSiteTables then gives those views their models and
			// menus.
			IList<string> mods = cData.GetInternalModifications();
			// Protein groups first; each call below also adds its "sites" buttons to its own tool
			// strip.
			SetProteinGroupTable(cData, mods, mqpar);
			SetPeptideTable(cData, mods, mqpar);
			SetModifiedPeptideTable(cData, mods, mqpar);
			SetEvidenceTable(cData, mods, mqpar);
			// The MS/MS table takes no parameters, matching its CreateColumns signature.
			SetMsmsTable(cData, mods);
			// This is the same build check the constructor uses to hide the AIF tab, so the AIF
			// model is built only when its tab is shown.
			if (BuildType.versionType != VersionType.StandardNormalFlow)
			{
				SetAifMsmsTable(cData, mods);
			}
			// The features and scan tables get no site buttons, so they take no modification list.
			SetAllPeptidesTable(cData, mqpar);
			SetMsScansTable(cData, mqpar);
			SetMsMsScansTable(cData, mqpar);
			// SetSiteTables comes after all the other calls and gives the site views their models,
			// handlers and tool strips.
			SetSiteTables(cData, mods, mqpar);

			// The metadata tab fills itself from the same data and parameters.
			tableControlMetadata.FillTables(cData, mqpar);
		}

		/// <summary>
		/// Groups the given MS/MS table rows by raw file as (scan index, precursor) pairs. A row is
		/// skipped if any of the three values is null. The values are cast directly, so the columns
		/// must hold a string, an int and a byte exactly.
		/// </summary>
		private Dictionary<string, List<Tuple<int, byte>>> GetMsmsGridViewSelection(IEnumerable<int> rows)
		{
			// Maps raw file name to its (scan index, precursor) pairs. Site handlers and the MS/MS
			// view share this path.
			Dictionary<string, List<Tuple<int, byte>>> toSelect = new Dictionary<string, List<Tuple<int, byte>>>();

			// The model is the one shown in msmsGridView, so the given rows must be row indices of
			// that model.
			ITableModel table = msmsGridView.TableModel;
			foreach (int row in rows)
			{
				object value;
				// A null raw file skips the row before the scan index or precursor is read.
				value = table.GetEntry(row, "Raw file");
				if (value == null)
					continue;
				string rawFile = (string)value;

				value = table.GetEntry(row, "Scan index");
				if (value == null)
					continue;
				// A direct unboxing cast requires a boxed int; a long or string value would throw
				// InvalidCastException.
				int scanIndex = (int)value;

				value = table.GetEntry(row, "Precursor");
				if (value == null)
					continue;
				// The precursor must be a boxed byte for this cast to succeed.
				byte iPrecursor = (byte)value;

				// A raw file named by several rows gets one list. For example, rows from files A,
				// A and B give {A: 2 pairs, B: 1 pair}.
				if (!toSelect.ContainsKey(rawFile))
					toSelect.Add(rawFile, new List<Tuple<int, byte>>());
				toSelect[rawFile].Add(new Tuple<int, byte>(scanIndex, iPrecursor));
			}
			// No rows, or only rows with null values, give an empty dictionary.
			return toSelect;
		}

		/// <summary>
		/// Get selected MS/MS scans.
		/// </summary>
		private Dictionary<string, List<Tuple<int, byte>>> GetMsmsGridViewSelection()
		{
			// Uses the rows currently selected in the MS/MS view.
			return GetMsmsGridViewSelection(msmsGridView.GetSelectedRows());
		}

		/// <summary>
		/// For context menu.
		/// </summary>
		public Dictionary<string, List<Tuple<int, byte>>> GetMs2ScansGridViewSelection()
		{
			// Same grouping as GetMsmsGridViewSelection, but it reads the MS/MS scans view and
			// converts values with Convert, so any convertible numeric or string cell is accepted.
			// For example, rows (file A, scan 10, precursor 0) and (A, 12, 1) give {A: [(10,0),
			// (12,1)]}.
			Dictionary<string, List<Tuple<int, byte>>> toSelect = new Dictionary<string, List<Tuple<int, byte>>>();
			ITableModel table = msmsScansGridView.TableModel;
			int[] rows = msmsScansGridView.GetSelectedRows();
			foreach (int row in rows)
			{
				object o;
				o = table.GetEntry(row, "Scan index");
				if (o == null)
					continue;
				int scanIndex = Convert.ToInt32(o);
				o = table.GetEntry(row, "Raw file");
				if (o == null)
					continue;
				string rawFile = Convert.ToString(o);
				o = table.GetEntry(row, "Precursor");
				if (o == null)
					continue;
				// The precursor is converted to int first and then narrowed to byte.
				byte iPrecursor = (byte)Convert.ToInt32(o);
				if (!toSelect.ContainsKey(rawFile))
					toSelect.Add(rawFile, new List<Tuple<int, byte>>());
				toSelect[rawFile].Add(new Tuple<int, byte>(scanIndex, iPrecursor));
			}
			return toSelect;
		}

		/// <summary>
		/// For context menu.
		/// </summary>
		public Dictionary<string, List<int>> GetMs1ScansGridViewSelection()
		{
			// MS1 scans carry no precursor, so each raw file maps only to its scan indices. Rows
			// A/5, A/9 and B/3 give {A: [5, 9], B: [3]}.
			Dictionary<string, List<int>> toSelect = new Dictionary<string, List<int>>();
			ITableModel table = msScansGridView.TableModel;
			int[] rows = msScansGridView.GetSelectedRows();
			foreach (int row in rows)
			{
				object o;
				o = table.GetEntry(row, "Scan index");
				if (o == null)
					continue;
				int scanIndex = Convert.ToInt32(o);
				o = table.GetEntry(row, "Raw file");
				if (o == null)
					continue;
				string rawFile = Convert.ToString(o);
				if (!toSelect.ContainsKey(rawFile))
					toSelect.Add(rawFile, new List<int>());
				toSelect[rawFile].Add(scanIndex);
			}
			return toSelect;
		}

		/// <summary>
		/// Creates a tool strip button that, when clicked, shows in dest the rows listed in the
		/// idName column of the selected src rows. The method is static, so the button holds only
		/// the two views and the column name.
		/// </summary>
		private static ToolStripButton GetShowButton(string title, TableView src, string idName, TableView dest)
		{
			// A resource manager is created on each call to load the shared button image.
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TableControl));
			// The object initializer runs after the constructor, so Text ends up as "Show in " +
			// title + " table". For a title of "X sites" that gives "Show in X sites table".
			ToolStripButton button = new ToolStripButton("Show " + title)
			{
				DisplayStyle = ToolStripItemDisplayStyle.Image,
				Image = ((System.Drawing.Image)(resources.GetObject("showPeptideFromProteinGroupButton.Image"))),
				ImageTransparentColor = System.Drawing.Color.Magenta,
				Name = "showPeptideFromProteinGroupButton",
				Size = new System.Drawing.Size(23, 22),
				Text = "Show in " + title + " table"
			};
			// The closure holds src, idName and dest, and reads the selection only when the button
			// is clicked.
			button.Click += (sender, e) =>
			{
				TransferSelectedIds(src, idName, dest);
			};
			return button;
		}

		/// <summary>
		/// Collects row IDs from one column of the selected rows. A cell can be a single int or a
		/// ';'-separated string. Null, DBNull, empty strings and negative values are skipped, and
		/// the result has no duplicates. For example, selected cells "3;5" and "5;7" give {3,5,7}
		/// in the order UniqueValues returns.
		/// </summary>
		private static int[] GetSelectedIds(TableView gridView, string name)
		{
			// A view with no model would make GetEntry fail, so this expects a loaded source
			// table.
			ITableModel table = gridView.TableModel;
			List<int> list = new List<int>();
			foreach (int row in gridView.GetSelectedRows())
			{
				// Cells are looked up by column name in each selected row.
				object o = table.GetEntry(row, name);
				if (o == null || o is DBNull)
				{
					continue;
				}
				// Int cells are added directly. A negative value, such as -1 for no link, is
				// dropped.
				if (o is int)
				{
					int temp = (int)o;
					if (temp < 0)
					{
						continue;
					}
					list.Add(temp);
					continue;
				}
				{
					// Any cell that is not an int is treated as a string. A non-numeric part makes
					// int.Parse throw.
					string idString = (string)o;
					// An empty string means no linked rows, and nothing is added.
					if (idString.Length == 0)
					{
						continue;
					}
					// Each part is parsed separately, and negative parts are dropped as they are
					// for int cells.
					string[] split = idString.Split(new char[] { ';' });
					foreach (string s in split)
					{
						int temp = int.Parse(s);
						if (temp < 0)
						{
							continue;
						}
						list.Add(temp);
					}
				}
			}
			// Duplicates arising from several selected rows pointing at the same target are
			// removed here.
			return ArrayUtils.UniqueValues(list.ToArray());
		}

		private static void TransferSelectedIds(TableView source, string name, TableView dest)
		{
			// IDs are used as row indices in the destination view.
			int[] result = GetSelectedIds(source, name);
			// The destination view then shows only these rows. An empty selection passes an empty
			// array.
			dest.SetVisibleRows(result);
		}

		/// <summary>
		/// Writes the given MS/MS spectra to one .apl file. Entries are sorted by neutral precursor
		/// mass across all raw files, and the user can cancel at the file dialog.
		/// </summary>
		private void ExportPeakList(Dictionary<string, List<Tuple<int, byte>>> toSelect)
		{
			// Only the .apl filter is offered; the user may still type any name.
			System.Windows.Forms.SaveFileDialog fileDialog = new System.Windows.Forms.SaveFileDialog()
			{
				Filter = "Andromeda peak list (*.apl)|*.apl",
			};
			string aplFile = null;
			// Cancelling the dialog leaves aplFile null, and the method returns before any file is
			// touched.
			if (fileDialog.ShowDialog() == DialogResult.OK)
			{
				aplFile = fileDialog.FileName;
			}
			if (aplFile == null)
			{
				return;
			}

			// An existing file is deleted first because FileMode.CreateNew throws if the file is
			// already there.
			if (System.IO.File.Exists(aplFile))
			{
				System.IO.File.Delete(aplFile);
			}
			// FileShare.Write lets other writers open the file while the export runs.
			System.IO.FileStream stream = new System.IO.FileStream(aplFile, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write,
				System.IO.FileShare.Write);
			System.IO.StreamWriter writer = new System.IO.StreamWriter(stream);

			// The position of a raw file in this list is the run index stored in each entry. The
			// second pass uses that index to get the file name back.
			List<string> fileNames = new List<string>();
			// Runs are numbered in the order the dictionary enumerates its keys. The same list
			// maps each number back in the second pass.
			foreach (string s in toSelect.Keys)
			{
				string rawFile = s;
				fileNames.Add(rawFile);
			}

			// Keyed by mass so the SortedList gives ascending mass order. Spectra with the same
			// mass share one key and keep the order they were added in.
			SortedList<double, List<string>> allMzList = new SortedList<double, List<string>>();
			// The first pass reads only precursor data. Peaks are loaded later, after sorting.
			for (int iRun = 0; iRun < fileNames.Count; iRun++)
			{
				string rawFile = fileNames[iRun];
				// The raw file name is resolved to a path by the main panel, and the positive
				// layer of that run is opened.
				RunLayer layer = new MaxQuant2.Data.Run(ViewerMainPanel.GetRawfilePath(rawFile)).GetPosLayer();

				for (int index = 0; index < toSelect[rawFile].Count; index++)
				{
					Tuple<int, byte> t = toSelect[rawFile][index];
					// The stored scan index is a position in Ms2ScanNumbers, which is mapped here
					// to the real scan number.
					int scanNumber = layer.RawFileLayer.Ms2ScanNumbers[t.Item1];
					byte iPrecursor = t.Item2;
					byte charge;
					double isoMz;
					byte mode;
					// Charge, isolation m/z and precursor mode come back through out parameters
					// for this scan and precursor.
					layer.GetPrecursorInfo(out charge, out isoMz, out mode, scanNumber, iPrecursor);

					// The scan number is turned back into an MS2 index, and the fragmentation type
					// is taken for this precursor.
					FragmentationTypeEnum type = layer.RawFileLayer.GetMs2FragmentationType(layer.RawFileLayer.GetMs2IndexFromScanNumber(scanNumber))[iPrecursor];
					string precursorInfoType;
					// The precursor mode is 0, 1 or 2 and becomes the tag in the block title. Any
					// other value throws.
					switch (mode)
					{
						case 0: precursorInfoType = "_multi_";
							break;
						case 1: precursorInfoType = "_iso_";
							break;
						case 2: precursorInfoType = "_peak_";
							break;
						default:
							throw new Exception("Never get here.");
					}
					// The neutral mass from m/z and charge becomes the sort key, so output order
					// is by mass, not by file or scan.
					Double mass = MolUtil.ConvertToMass(isoMz, charge);
					// Each entry is packed as seven comma-separated fields and split again below.
					// Fields must not contain commas, and numbers are written and read with the
					// invariant culture.
					string mzListEntry = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5},{6}", scanNumber, iPrecursor, precursorInfoType, isoMz,
						charge, type, iRun);
					// Spectra with exactly equal mass values share one key. The entry example
					// "1234,0,_iso_,500.25,2,<type>,0" then appends to that key's list.
					if (!allMzList.ContainsKey(mass))
					{
						allMzList.Add(mass, new List<string>());
					}
					allMzList[mass].Add(mzListEntry);
				}
				// Each run's layer is disposed once its precursor data has been read. The peak
				// lists are fetched in the second pass instead.
				layer.Dispose();
			}
			// Counts written blocks for the closing message.
			int count = 0;
			// SortedList values come out in ascending key order, so blocks are written from the
			// lowest mass up.
			foreach (List<string> list in allMzList.Values)
			{
				foreach (string s in list)
				{
					// The fields come back in the order they were formatted: scan, precursor, tag,
					// m/z, charge, type and run index.
					string[] split = s.Split(new char[] { ',' });
					int scanNumber = Convert.ToInt32(split[0]);
					byte iPrecursor = Convert.ToByte(split[1]);
					string precursorInfoType = (split[2]);
					// m/z is parsed with the invariant culture, matching how it was written.
					double isoMz = Convert.ToDouble(split[3], System.Globalization.CultureInfo.InvariantCulture);
					int charge = Convert.ToInt32(split[4]);
					// Enum.Parse with ignoreCase true reads back the enum name that String.Format
					// wrote.
					FragmentationTypeEnum type = (FragmentationTypeEnum)Enum.Parse(typeof(FragmentationTypeEnum), split[5],
						true);
					string rawFile = fileNames[Convert.ToInt32(split[6])];
					// A layer is opened again for every entry, because the first-pass layers are
					// already disposed.
					RunLayer layer = new MaxQuant2.Data.Run(ViewerMainPanel.GetRawfilePath(rawFile)).GetPosLayer();
					Spectrum peakList = ViewerMainPanel.GetMsmsPeakList(layer, scanNumber, iPrecursor);
					// For a raw file "run1.raw", scan 1234, precursor 0 and tag "_iso_", the title
					// is "RawFile: run1 Index: 1234 Precursor: 0 _iso_".
					string title = string.Format("RawFile: {0} Index: {1} Precursor: {2} {3}", System.IO.Path.GetFileNameWithoutExtension(rawFile), scanNumber,
						iPrecursor, precursorInfoType);
					// Each block carries the isolation m/z, fragmentation type, charge, title and
					// peaks.
					AplParser.WriteBlock(writer, isoMz, type, charge, title, peakList);
					// Every peak list is disposed once it is written. The writer is flushed and a
					// garbage collection is forced after each mass group to keep memory use down
					// during large exports.
					peakList.Dispose();
					layer.Dispose();
					count++;
				}
				writer.Flush();
				System.GC.Collect();
			}
			// Closing the writer also closes the underlying file stream.
			writer.Close();

			// The count includes entries from every raw file.
			MessageBox.Show("Export of PeakList finished. Wrote to " + aplFile + " " + count + " entries");
		}

		/// <summary>
		/// Copies one peak list to the clipboard as "mass&lt;TAB&gt;intensity" lines. Only the
		/// first pair of the first raw file is used; the loop stops after one item.
		/// </summary>
		private void CopyPeakList(Dictionary<string, List<Tuple<int, byte>>> toSelect)
		{
			// Only the first key is used; the break at the end ends the loop after one pass.
			foreach (string rawFile in toSelect.Keys)
			{
				// The layer is chosen by the main panel's Positive value, whereas ExportPeakList
				// always takes the positive layer.
				RunLayer layer = new MaxQuant2.Data.Run(ViewerMainPanel.GetRawfilePath(rawFile)).GetLayer(ViewerMainPanel.Positive);
				// Only the first pair of that raw file is copied; the callers' count check is
				// about raw files, not pairs.
				Tuple<int, byte> t = toSelect[rawFile][0];
				// As in the export, the stored scan index is a position in Ms2ScanNumbers.
				int scanNumber = layer.RawFileLayer.Ms2ScanNumbers[t.Item1];
				var peaks = ViewerMainPanel.GetMsmsPeakList(layer, scanNumber, t.Item2);
				var str = new System.Text.StringBuilder();
				for (int i = 0; i < peaks.Count; i++)
				{
					// Numbers are formatted with the current culture, one "mass<TAB>intensity"
					// line per peak ending in "\n".
					str.Append(string.Format("{0}\t{1}\n", peaks.GetMass(i), peaks.GetIntensity(i)));
				}
				// The clipboard text replaces whatever the clipboard held.
				Clipboard.SetText(str.ToString());
				MessageBox.Show("Selected MS/MS peak list is copied to clipboard.", "Copy to clipboard");
				break;
			}
		}

		/// <summary>
		/// Runs only while the protein sequence button is checked, and only after a main panel has
		/// been attached.
		/// </summary>
		private void ProteinGroupsTableSelectionChanged()
		{
			// The protein groups toggle starts checked, so selections update the sequence window
			// by default.
			if (!ShowProteinSequences)
			{
				return;
			}

			if (ViewerMainPanel != null)
			{
				string[][] proteinIds;
				int[][] pepIds, lengths;
				bool[][] razor;
				// Every array returned here lines up with the selected protein group rows.
				int[] groupIndices = GroupIndices(out proteinIds, out lengths, out pepIds, out razor);
				UpdateSequenceWindow(groupIndices, proteinIds, pepIds, razor, lengths, proteinSet);
			}
		}

		/// <summary>
		/// Reads per selected protein group its id, protein IDs, lengths, peptide IDs and razor
		/// flags. All the returned arrays line up with the selected rows. A missing id becomes -1,
		/// and missing or empty cells become empty arrays. With no model loaded, everything comes
		/// back empty.
		/// </summary>
		private int[] GroupIndices(out string[][] proteinIds, out int[][] lengths, out int[][] pepIds, out bool[][] razor)
		{
			// Before the protein groups file has loaded, the model is null and all outputs are
			// empty.
			ITableModel model = proteinGroupsGridView.TableModel;
			if (model == null)
			{
				proteinIds = new string[0][];
				lengths = new int[0][];
				pepIds = new int[0][];
				razor = new bool[0][];
				return new int[0];
			}
			else
			{
				// The column positions are looked up once and reused for every selected row.
				int idCol = model.GetColumnIndex("id");
				int proteinIdsCol = model.GetColumnIndex("Protein IDs");
				int lengthsCol = model.GetColumnIndex("Sequence lengths");
				int pepIdsCol = model.GetColumnIndex("Peptide IDs");
				int peptideIsRazorCol = model.GetColumnIndex("Peptide is razor");

				// The selected rows decide the size of every output array.
				int[] rows = proteinGroupsGridView.GetSelectedRows();
				int[] rightIndices = new int[rows.Length];
				proteinIds = new string[rows.Length][];
				lengths = new int[rows.Length][];
				pepIds = new int[rows.Length][];
				razor = new bool[rows.Length][];

				for (int i = 0; i < rows.Length; i++)
				{
					int row = rows[i];

					object o = model.GetEntry(row, idCol);
					// The id cell must hold a boxed int; a null cell gives -1.
					rightIndices[i] = o != null ? (int)o : -1;

					o = model.GetEntry(row, proteinIdsCol);
					String s;
					String[] split;
					int j;
					if (o != null)
					{
						// Protein IDs stay strings. Only lengths and peptide IDs are parsed as
						// numbers.
						s = (string)o;
						// An empty string gives an empty array rather than one empty entry, which
						// Split alone would return.
						proteinIds[i] = s.Length > 0 ? s.Split(new char[] { ';' }) : new string[0];
					}
					else
					{
						proteinIds[i] = new string[0];
					}
					o = model.GetEntry(row, lengthsCol);
					if (o != null)
					{
						s = (string)o;
						// For example "120;340" gives lengths {120, 340}, in the same order as the
						// protein IDs.
						split = s.Length > 0 ? s.Split(new char[] { ';' }) : new string[0];
						lengths[i] = new int[split.Length];
						for (j = 0; j < split.Length; j++)
						{
							// Int32.Parse uses the current culture and throws on non-numeric
							// parts.
							lengths[i][j] = Int32.Parse(split[j]);
						}
					}
					else
					{
						lengths[i] = new int[0];
					}
					o = model.GetEntry(row, pepIdsCol);
					if (o != null)
					{
						s = (string)o;
						// Peptide IDs are parsed the same way as the lengths.
						split = s.Length > 0 ? s.Split(new char[] { ';' }) : new string[0];
						pepIds[i] = new int[split.Length];
						for (j = 0; j < split.Length; j++)
						{
							pepIds[i][j] = Int32.Parse(split[j]);
						}
					}
					else
					{
						pepIds[i] = new int[0];
					}

					o = model.GetEntry(row, peptideIsRazorCol);
					if (o != null)
					{
						s = (string)o;
						// Razor flags are read one per peptide ID, in the same order.
						split = s.Length > 0 ? s.Split(new char[] { ';' }) : new string[0];
						razor[i] = new bool[split.Length];
						for (j = 0; j < split.Length; j++)
						{
							// Razor flags must read "True" or "False"; any other text makes
							// Boolean.Parse throw.
							razor[i][j] = Boolean.Parse(split[j]);
						}
					}
					else
					{
						razor[i] = new bool[0];
					}
				}
				return rightIndices;
			}
		}

		/// <summary>
		/// Both the selection change and the toggle's own click lead to the same peptide spectrum
		/// lookup.
		/// </summary>
		private void PeptideGridViewSelectionChanged()
		{
			if (!DisplayMs2SpectrumFromPeptide)
			{
				return;
			}

			if (this.ViewerMainPanel != null)
			{
				// The lookup resolves each peptide's "Best MS/MS" through the MS/MS table.
				this.ViewerMainPanel.SelectMs2(GetMs2ScansFromPeptideSelection());
			}
		}

		/// <summary>
		/// The same pattern, gated by the modification-specific peptide toggle.
		/// </summary>
		private void ModPeptideGridViewSelectionChanged()
		{
			if (!DisplayMs2SpectrumFromModPeptide)
			{
				return;
			}

			if (this.ViewerMainPanel != null)
			{
				this.ViewerMainPanel.SelectMs2(GetMs2ScansFromModPeptideSelection());
			}
		}

		/// <summary>
		/// Finds the best MS/MS spectrum for each selected evidence row. The "Best MS/MS" value is
		/// used directly as a row index into the MS/MS table, and rows with any missing value are
		/// skipped.
		/// </summary>
		public Dictionary<string, List<Tuple<int, byte>>> GetMs2ScansFromEvidenceSelection()
		{
			// For example, an evidence row with "Best MS/MS" 42 reads scan index, raw file and
			// precursor from MS/MS row 42.
			Dictionary<string, List<Tuple<int, byte>>> toSelect = new Dictionary<string, List<Tuple<int, byte>>>();
			ITableModel evidenceTable = evidenceGridView.TableModel;
			ITableModel msmsTable = msmsGridView.TableModel;
			foreach (int row in evidenceGridView.GetSelectedRows())
			{
				object o;

				o = evidenceTable.GetEntry(row, "Best MS/MS");
				if (o == null)
					continue;
				// Convert accepts any numeric or numeric-string cell here.
				int msmsId = Convert.ToInt32(o);

				// The MS/MS view's model is used, so this lookup needs the MS/MS table loaded as
				// well as the evidence table.
				o = msmsTable.GetEntry(msmsId, "Scan index");
				if (o == null)
					continue;
				int scanIndex = Convert.ToInt32(o);
				o = msmsTable.GetEntry(msmsId, "Raw file");
				if (o == null)
					continue;
				string rawFile = Convert.ToString(o);
				o = msmsTable.GetEntry(msmsId, "Precursor");
				if (o == null)
					continue;
				// The precursor is converted to int and then narrowed to byte, as in the scan
				// readers.
				byte iPrecursor = (byte)Convert.ToInt32(o);

				if (!toSelect.ContainsKey(rawFile))
					toSelect.Add(rawFile, new List<Tuple<int, byte>>());
				toSelect[rawFile].Add(new Tuple<int, byte>(scanIndex, iPrecursor));
			}
			return toSelect;
		}

		/// <summary>
		/// Same lookup as for evidence, but starting from modification-specific peptide rows.
		/// </summary>
		public Dictionary<string, List<Tuple<int, byte>>> GetMs2ScansFromModPeptideSelection()
		{
			Dictionary<string, List<Tuple<int, byte>>> toSelect = new Dictionary<string, List<Tuple<int, byte>>>();
			ITableModel modpepTable = modifiedPeptidesGridView.TableModel;
			ITableModel msmsTable = msmsGridView.TableModel;
			foreach (int row in modifiedPeptidesGridView.GetSelectedRows())
			{
				object o;

				// Each selected row contributes at most one spectrum, its "Best MS/MS".
				o = modpepTable.GetEntry(row, "Best MS/MS");
				if (o == null)
					continue;
				int msmsId = Convert.ToInt32(o);

				o = msmsTable.GetEntry(msmsId, "Scan index");
				if (o == null)
					continue;
				int scanIndex = Convert.ToInt32(o);
				o = msmsTable.GetEntry(msmsId, "Raw file");
				if (o == null)
					continue;
				string rawFile = Convert.ToString(o);
				o = msmsTable.GetEntry(msmsId, "Precursor");
				if (o == null)
					continue;
				byte iPrecursor = (byte)Convert.ToInt32(o);

				if (!toSelect.ContainsKey(rawFile))
					toSelect.Add(rawFile, new List<Tuple<int, byte>>());
				toSelect[rawFile].Add(new Tuple<int, byte>(scanIndex, iPrecursor));
			}
			return toSelect;
		}

		/// <summary>
		/// Same lookup as for evidence, but starting from peptide rows.
		/// </summary>
		public Dictionary<string, List<Tuple<int, byte>>> GetMs2ScansFromPeptideSelection()
		{
			Dictionary<string, List<Tuple<int, byte>>> toSelect = new Dictionary<string, List<Tuple<int, byte>>>();
			ITableModel pepTable = peptidesGridView.TableModel;
			ITableModel msmsTable = msmsGridView.TableModel;
			foreach (int row in peptidesGridView.GetSelectedRows())
			{
				object o;

				// Peptide rows are resolved through the same "Best MS/MS" column name as evidence
				// rows.
				o = pepTable.GetEntry(row, "Best MS/MS");
				if (o == null)
					continue;
				int msmsId = Convert.ToInt32(o);

				o = msmsTable.GetEntry(msmsId, "Scan index");
				if (o == null)
					continue;
				int scanIndex = Convert.ToInt32(o);
				o = msmsTable.GetEntry(msmsId, "Raw file");
				if (o == null)
					continue;
				string rawFile = Convert.ToString(o);
				o = msmsTable.GetEntry(msmsId, "Precursor");
				if (o == null)
					continue;
				byte iPrecursor = (byte)Convert.ToInt32(o);

				if (!toSelect.ContainsKey(rawFile))
					toSelect.Add(rawFile, new List<Tuple<int, byte>>());
				toSelect[rawFile].Add(new Tuple<int, byte>(scanIndex, iPrecursor));
			}
			return toSelect;
		}

		/// <summary>
		/// Runs on MS scans selection changes, and only when msScans.ser was loaded, because the
		/// handler is attached only then.
		/// </summary>
		private void MsScansGridViewSelectionChanged(object sender, EventArgs e)
		{
			if (!DisplaySelectedMs1Spectrum)
			{
				return;
			}

			if (this.ViewerMainPanel != null)
			{
				this.ViewerMainPanel.SelectMs1(GetMs1ScansGridViewSelection());
			}
		}

		/// <summary>
		/// Attached as a method group in SetMsmsTable; gated by the MS/MS page toggle.
		/// </summary>
		private void MsmsGridViewSelectionChanged(object sender, EventArgs e)
		{
			if (!DisplaySelectedMs2Spectrum2)
			{
				return;
			}

			if (this.ViewerMainPanel != null)
			{
				this.ViewerMainPanel.SelectMs2(GetMsmsGridViewSelection());
			}
		}

		/// <summary>
		/// Gated by displayMs2Button on the MS/MS scans page.
		/// </summary>
		private void MsmsScansGridViewSelectionChanged()
		{
			if (!DisplaySelectedMs2Spectrum)
			{
				return;
			}

			if (this.ViewerMainPanel != null)
			{
				// The scan rows are read with Convert, unlike the direct casts of the MS/MS table
				// reader.
				this.ViewerMainPanel.SelectMs2(GetMs2ScansGridViewSelection());
			}
		}

		/// <summary>
		/// The main panel check comes first because both the spectrum display and the map view need
		/// it.
		/// </summary>
		private void EvidenceGridViewSelectionChanged()
		{
			if (this.ViewerMainPanel == null)
			{
				return;
			}
			// With the panel known to be set, the inner null check below always passes.
			if (DisplayMs2SpectrumFromEvidence)
			{
				if (this.ViewerMainPanel != null)
				{
					this.ViewerMainPanel.SelectMs2(GetMs2ScansFromEvidenceSelection());
				}
			}
			if (ShowEvidenceInMap)
			{
				// The map shows one evidence only, so an empty selection is skipped before
				// ShowEvidence indexes the first row.
				if (this.evidenceGridView.GetSelectedRows().Length > 0)
				{
					ShowEvidence();
				}
			}
		}

		/// <summary>
		/// Only the first selected evidence row is shown in the map. Its id is the index used with
		/// GetEvidenceAt, and its raw file index is resolved to a file name through the parameters.
		/// </summary>
		private void ShowEvidence()
		{
			ITableModel model = evidenceGridView.TableModel;
			// Only the first selected row is used; other selected rows are ignored.
			int row = evidenceGridView.GetSelectedRows()[0];
			int evIndex = model.GetColumnIndex("id");
			// A missing id column is treated as an error here, unlike a null cell, which is simply
			// ignored.
			if (evIndex == -1)
			{
				throw new Exception("Could not find Column 'id'.");
			}
			object o = model.GetEntry(row, evIndex);
			if (o == null)
			{
				return;
			}
			// The id cell must be a boxed int for this cast.
			int id = (int)o;
			AbstractEvidence evidence = CombinedData.GetEvidenceAt(id);
			// The evidence's raw file index is resolved to a name through the parameters kept by
			// SetResultTables.
			string rawFile = mqpar.GetFileName(evidence.RawFileIndex);
			this.ViewerMainPanel.ShowEvidenceInMap(evidence, rawFile, CombinedData);
		}

		/// <summary>
		/// Each of these properties reports the checked state of one designer toggle, and the
		/// handlers read it on every event.
		/// </summary>
		public bool DisplaySelectedMs1Spectrum
		{
			get
			{
				return displayMs1Button.Checked;
			}
		}

		/// <summary>
		/// Toggle on the MS/MS scans page.
		/// </summary>
		public bool DisplaySelectedMs2Spectrum
		{
			get
			{
				return displayMs2Button.Checked;
			}
		}

		/// <summary>
		/// Toggle on the MS/MS page; the "2" separates it from the scans-page button.
		/// </summary>
		public bool DisplaySelectedMs2Spectrum2
		{
			get
			{
				return displayMs2Button2.Checked;
			}
		}

		public bool DisplayMs2SpectrumFromPeptide
		{
			get
			{
				return peptideDisplayBestMsmsButton.Checked;
			}
		}

		public bool DisplayMs2SpectrumFromModPeptide
		{
			get
			{
				return modpepDisplayBestMsmsButton.Checked;
			}
		}

		public bool DisplayMs2SpectrumFromEvidence
		{
			get
			{
				return evidenceDisplayBestMsmsButton.Checked;
			}
		}

		/// <summary>
		/// All these toggles start unchecked in the designer, so no spectrum or map display happens
		/// until the user turns one on.
		/// </summary>
		public bool ShowEvidenceInMap
		{
			get
			{
				return showInMapButton.Checked;
			}
		}

		/// <summary>
		/// None wins if it is checked. Otherwise the choice is between best identified and best
		/// localized, and best localized is the fallback.
		/// </summary>
		public ShowMsmsFromSite WhichMs2SpectrumFromSite(int index)
		{
			// Throws if index is outside the site pages, since the arrays have one entry per page.
			if (noneItem[index].Checked)
			{
				return ShowMsmsFromSite.None;
			}
			// With None off, Best identified checked gives BestIdentified. Otherwise the result is
			// BestLocalized, including the case where no item is checked.
			return bestIdentifiedItem[index].Checked ? ShowMsmsFromSite.BestIdentified : ShowMsmsFromSite.BestLocalized;
		}

		/// <summary>
		/// Turning the toggle on shows the current selection at once. Turning it off only stops
		/// later updates and leaves the displayed spectrum as is.
		/// </summary>
		private void DisplayMs1ButtonClick(object sender, EventArgs e)
		{
			if (!DisplaySelectedMs1Spectrum)
			{
				return;
			}

			if (this.ViewerMainPanel != null)
			{
				this.ViewerMainPanel.SelectMs1(GetMs1ScansGridViewSelection());
			}
		}

		/// <summary>
		/// Same rule for the MS/MS scans page.
		/// </summary>
		private void DisplayMs2ButtonClick(object sender, EventArgs e)
		{
			if (!DisplaySelectedMs2Spectrum)
			{
				return;
			}

			if (this.ViewerMainPanel != null)
			{
				this.ViewerMainPanel.SelectMs2(GetMs2ScansGridViewSelection());
			}
		}

		private void ExportMsmsScansButtonClick(object sender, EventArgs e)
		{
			// Exports the selected MS/MS scans through the export form.
			ExportMsms(GetMs2ScansGridViewSelection());
		}

		/// <summary>
		/// Resolves each raw file name to its path and opens the export form without blocking. The
		/// form calls EnableForm on the main panel, so one must be attached before this runs.
		/// </summary>
		private void ExportMsms(Dictionary<string, List<Tuple<int, byte>>> toSelect)
		{
			// Paths are collected in key order, matching the order the form receives the
			// dictionary keys in.
			List<string> rawFiles = new List<string>();
			foreach (string rawFile in toSelect.Keys)
			{
				rawFiles.Add(ViewerMainPanel.GetRawfilePath(rawFile));
			}
			ExportForm exportForm = new ExportForm(toSelect, rawFiles);
			// The form calls back into the main panel through this event, so the panel must be
			// set.
			exportForm.OnParentEnable += this.ViewerMainPanel.EnableForm;
			exportForm.Focus();
			exportForm.TopMost = true;
			// Show returns at once, so the user can keep working while the form is open.
			exportForm.Show();
		}

		private void CopyPeakListMsmsScansButtonClick(object sender, EventArgs e)
		{
			Dictionary<string, List<Tuple<int, byte>>> toSelect = GetMs2ScansGridViewSelection();
			// Count is the number of distinct raw files, so several rows from one file pass this
			// check and CopyPeakList copies only the first.
			if (toSelect == null || toSelect.Count != 1)
			{
				// Zero selected raw files also ends up here, because Count is 0.
				MessageBox.Show("Please select exactly one.");
				return;
			}
			CopyPeakList(toSelect);
		}

		private bool ShowProteinSequences
		{
			get
			{
				// The button starts checked in the designer.
				return showProteinSequencesButton.Checked;
			}
		}

		private void ExportPeakListMsmsScansButtonClick(object sender, EventArgs e)
		{
			Dictionary<string, List<Tuple<int, byte>>> toSelect = GetMs2ScansGridViewSelection();
			// Cancelling the save dialog ends the export without writing.
			ExportPeakList(toSelect);
		}

		private void ShowMsmsFromMsmsScansButtonClick(object sender, EventArgs e)
		{
			// Restricts the MS/MS view to the "MS/MS IDs" of the selected scans.
			TransferSelectedIds(this.msmsScansGridView, "MS/MS IDs", this.msmsGridView);
		}

		/// <summary>
		/// Turning the toggle on rebuilds the sequence window from the current protein group
		/// selection, and turning it off clears the window.
		/// </summary>
		private void ShowProteinSequencesButtonClick(object sender, EventArgs e)
		{
			if (ShowProteinSequences)
			{
				// ProteinGroupsTableSelectionChanged checks the main panel itself, so this branch
				// needs no check here.
				ProteinGroupsTableSelectionChanged();
			}
			else
			{
				if (this.ViewerMainPanel != null)
				{
					UpdateSequenceWindow(new int[0], new string[0][], new int[0][], new bool[0][], new int[0][], proteinSet);
				}
			}
		}

		private void ShowPeptideFromProteinGroupButtonClick(object sender, EventArgs e)
		{
			// Protein group rows link to many peptides, so the plural column is read.
			TransferSelectedIds(this.proteinGroupsGridView, "Peptide IDs", this.peptidesGridView);
		}

		private void ShowModPeptideFromProteinGroupButtonClick(object sender, EventArgs e)
		{
			TransferSelectedIds(this.proteinGroupsGridView, "Mod. peptide IDs", this.modifiedPeptidesGridView);
		}

		private void ShowEvidenceFromProteinGroupButtonClick(object sender, EventArgs e)
		{
			TransferSelectedIds(this.proteinGroupsGridView, "Evidence IDs", this.evidenceGridView);
		}

		private void ShowMsmsFromProteinGroupButtonClick(object sender, EventArgs e)
		{
			TransferSelectedIds(this.proteinGroupsGridView, "MS/MS IDs", this.msmsGridView);
		}

		private void PeptideDisplayBestMsmsButtonClick(object sender, EventArgs e)
		{
			if (!DisplayMs2SpectrumFromPeptide)
			{
				return;
			}

			if (this.ViewerMainPanel != null)
			{
				this.ViewerMainPanel.SelectMs2(GetMs2ScansFromPeptideSelection());
			}
		}

		private void ShowProteinGrouFromPeptideButtonClick(object sender, EventArgs e)
		{
			TransferSelectedIds(this.peptidesGridView, "Protein group IDs", this.proteinGroupsGridView);
		}

		private void ShowModPepFromPeptideButtonClick(object sender, EventArgs e)
		{
			TransferSelectedIds(this.peptidesGridView, "Mod. peptide IDs", this.modifiedPeptidesGridView);
		}

		private void ShowEvidenceFromPeptideButtonClick(object sender, EventArgs e)
		{
			TransferSelectedIds(this.peptidesGridView, "Evidence IDs", this.evidenceGridView);
		}

		private void ShowMsmsFromPeptideButtonClick(object sender, EventArgs e)
		{
			TransferSelectedIds(this.peptidesGridView, "MS/MS IDs", this.msmsGridView);
		}

		private void ShowBestMsmsFromPeptideButtonClick(object sender, EventArgs e)
		{
			// Shows the same row that the peptide spectrum lookup reads from "Best MS/MS".
			TransferSelectedIds(this.peptidesGridView, "Best MS/MS", this.msmsGridView);
		}

		private void ShowBestMsmsFromProteinGroupButtonClick(object sender, EventArgs e)
		{
			// Protein groups also carry a "Best MS/MS" column, used here only for navigation, not
			// for spectrum display.
			TransferSelectedIds(this.proteinGroupsGridView, "Best MS/MS", this.msmsGridView);
		}

		/// <summary>
		/// Like the peptide toggle: turning it on shows the current selection's best spectra at
		/// once.
		/// </summary>
		private void ModpepDisplayBestMsmsButtonClick(object sender, EventArgs e)
		{
			if (!DisplayMs2SpectrumFromModPeptide)
			{
				return;
			}

			if (this.ViewerMainPanel != null)
			{
				this.ViewerMainPanel.SelectMs2(GetMs2ScansFromModPeptideSelection());
			}
		}

		private void ShowProteinGroupFromModpepButtonClick(object sender, EventArgs e)
		{
			TransferSelectedIds(this.modifiedPeptidesGridView, "Protein group IDs", this.proteinGroupsGridView);
		}

		private void ShowPeptideFromModpepButtonClick(object sender, EventArgs e)
		{
			// The column name is singular here because a modification-specific peptide row links
			// to one peptide. The other singular names below follow the same pattern.
			TransferSelectedIds(this.modifiedPeptidesGridView, "Peptide ID", this.peptidesGridView);
		}

		private void ShowEvidenceFromModpepButtonClick(object sender, EventArgs e)
		{
			TransferSelectedIds(this.modifiedPeptidesGridView, "Evidence IDs", this.evidenceGridView);
		}

		private void ShowMsmsFromModpepButtonClick(object sender, EventArgs e)
		{
			TransferSelectedIds(this.modifiedPeptidesGridView, "MS/MS IDs", this.msmsGridView);
		}

		private void ShowBestMsmsFromModpepButtonClick(object sender, EventArgs e)
		{
			TransferSelectedIds(this.modifiedPeptidesGridView, "Best MS/MS", this.msmsGridView);
		}

		/// <summary>
		/// Unlike the selection handler, clicking this toggle does not touch the map.
		/// </summary>
		private void EvidenceDisplayBestMsmsButtonClick(object sender, EventArgs e)
		{
			if (this.ViewerMainPanel == null)
			{
				return;
			}
			if (DisplayMs2SpectrumFromEvidence)
			{
				if (this.ViewerMainPanel != null)
				{
					this.ViewerMainPanel.SelectMs2(GetMs2ScansFromEvidenceSelection());
				}
			}
		}

		/// <summary>
		/// Turning the map toggle on shows the first selected evidence at once; turning it off
		/// changes nothing on screen.
		/// </summary>
		private void ShowInMapButtonClick(object sender, EventArgs e)
		{
			if (this.ViewerMainPanel == null)
			{
				return;
			}
			if (ShowEvidenceInMap)
			{
				if (this.evidenceGridView.GetSelectedRows().Length > 0)
				{
					ShowEvidence();
				}
			}
		}

		private void ShowProteinGroupFromEvidenceButtonClick(object sender, EventArgs e)
		{
			TransferSelectedIds(this.evidenceGridView, "Protein group IDs", this.proteinGroupsGridView);
		}

		private void ShowPeptideFromEvidenceButtonClick(object sender, EventArgs e)
		{
			// Evidence rows link to one peptide, so the singular column name is used.
			TransferSelectedIds(this.evidenceGridView, "Peptide ID", this.peptidesGridView);
		}

		private void ShowModpepFromEvidenceButtonClick(object sender, EventArgs e)
		{
			// The singular "Mod. peptide ID" is used for the same reason.
			TransferSelectedIds(this.evidenceGridView, "Mod. peptide ID", this.modifiedPeptidesGridView);
		}

		private void ShowMsmsFromEvidenceButtonClick(object sender, EventArgs e)
		{
			TransferSelectedIds(this.evidenceGridView, "MS/MS IDs", this.msmsGridView);
		}

		private void ShowBestMsmsFromEvidenceButtonClick(object sender, EventArgs e)
		{
			TransferSelectedIds(this.evidenceGridView, "Best MS/MS", this.msmsGridView);
		}

		/// <summary>
		/// Same behaviour as DisplayMs2ButtonClick, but for the MS/MS page and its own toggle.
		/// </summary>
		private void DisplayMs2Button2Click(object sender, EventArgs e)
		{
			if (!DisplaySelectedMs2Spectrum2)
			{
				return;
			}

			if (this.ViewerMainPanel != null)
			{
				this.ViewerMainPanel.SelectMs2(GetMsmsGridViewSelection());
			}
		}

		private void ExportButton2Click(object sender, EventArgs e)
		{
			// Exports the spectra selected in the MS/MS view.
			ExportMsms(GetMsmsGridViewSelection());
		}

		private void CopyPeakListButton2Click(object sender, EventArgs e)
		{
			Dictionary<string, List<Tuple<int, byte>>> toSelect = GetMsmsGridViewSelection();
			// Count is the number of raw files, so several rows of one file pass, and CopyPeakList
			// copies only the first.
			if (toSelect == null || toSelect.Count != 1)
			{
				MessageBox.Show("Please select exactly one.");
				return;
			}
			CopyPeakList(toSelect);
		}

		private void ExportPeakListButton2Click(object sender, EventArgs e)
		{
			Dictionary<string, List<Tuple<int, byte>>> toSelect = GetMsmsGridViewSelection();
			// The selected MS/MS rows go into one .apl file, sorted by mass.
			ExportPeakList(toSelect);
		}

		private void ShowProteinGroupFromMsmsButtonClick(object sender, EventArgs e)
		{
			TransferSelectedIds(this.msmsGridView, "Protein group IDs", this.proteinGroupsGridView);
		}

		private void ShowPeptideFromMsmsButtonClick(object sender, EventArgs e)
		{
			TransferSelectedIds(this.msmsGridView, "Peptide ID", this.peptidesGridView);
		}

		private void ShowModpepFromMsmsButtonClick(object sender, EventArgs e)
		{
			TransferSelectedIds(this.msmsGridView, "Mod. peptide ID", this.modifiedPeptidesGridView);
		}

		private void ShowEvidenceFromMsmsButtonClick(object sender, EventArgs e)
		{
			// MS/MS rows link to a single evidence, hence "Evidence ID".
			TransferSelectedIds(this.msmsGridView, "Evidence ID", this.evidenceGridView);
		}

		/// <summary>
		/// RefreshMe does nothing until SetResultTables has created the site views, so calling it
		/// before loading is harmless.
		/// </summary>
		public void RefreshMe()
		{
			// Before loading, there is no layout to refresh.
			if (this.siteViews == null)
			{
				return;
			}
			// Rescales by font first and then reruns layout, so the added site tabs adapt too.
			this.PerformAutoScale();
			this.PerformLayout();
		}


		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Only managed components are released, and only when called through Dispose.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			// The base class disposes the child controls, including the site pages added at run
			// time.
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TableControl));
			this.resultTabControl = new System.Windows.Forms.TabControl();
			this.scansTab = new System.Windows.Forms.TabPage();
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.msScansGridView = new BasicLib.Forms.Table.TableView();
			this.toolStrip1 = new System.Windows.Forms.ToolStrip();
			this.displayMs1Button = new System.Windows.Forms.ToolStripButton();
			this.tabPage2 = new System.Windows.Forms.TabPage();
			this.msmsScansGridView = new BasicLib.Forms.Table.TableView();
			this.toolStrip3 = new System.Windows.Forms.ToolStrip();
			this.displayMs2Button = new System.Windows.Forms.ToolStripButton();
			this.exportButton = new System.Windows.Forms.ToolStripButton();
			this.copyPeakListButton = new System.Windows.Forms.ToolStripButton();
			this.exportPeakListButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.showMsmsFromMsmsScansButton = new System.Windows.Forms.ToolStripButton();
			this.identificationsTab = new System.Windows.Forms.TabPage();
			this.identificationsTabControl = new System.Windows.Forms.TabControl();
			this.proteinGroupsTabPage = new System.Windows.Forms.TabPage();
			this.proteinGroupsGridView = new BasicLib.Forms.Table.TableView();
			this.toolStrip2 = new System.Windows.Forms.ToolStrip();
			this.showProteinSequencesButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this.showPeptideFromProteinGroupButton = new System.Windows.Forms.ToolStripButton();
			this.showModPeptideFromProteinGroupButton = new System.Windows.Forms.ToolStripButton();
			this.showEvidenceFromProteinGroupButton = new System.Windows.Forms.ToolStripButton();
			this.showMsmsFromProteinGroupButton = new System.Windows.Forms.ToolStripButton();
			this.showBestMsmsFromProteinGroupButton = new System.Windows.Forms.ToolStripButton();
			this.peptideSequencesTabPage = new System.Windows.Forms.TabPage();
			this.peptidesGridView = new BasicLib.Forms.Table.TableView();
			this.toolStrip4 = new System.Windows.Forms.ToolStrip();
			this.peptideDisplayBestMsmsButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
			this.showProteinGrouFromPeptideButton = new System.Windows.Forms.ToolStripButton();
			this.showModPepFromPeptideButton = new System.Windows.Forms.ToolStripButton();
			this.showEvidenceFromPeptideButton = new System.Windows.Forms.ToolStripButton();
			this.showMsmsFromPeptideButton = new System.Windows.Forms.ToolStripButton();
			this.showBestMsmsFromPeptideButton = new System.Windows.Forms.ToolStripButton();
			this.peptideModTabPage = new System.Windows.Forms.TabPage();
			this.modifiedPeptidesGridView = new BasicLib.Forms.Table.TableView();
			this.toolStrip5 = new System.Windows.Forms.ToolStrip();
			this.modpepDisplayBestMsmsButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
			this.showProteinGroupFromModpepButton = new System.Windows.Forms.ToolStripButton();
			this.showPeptideFromModpepButton = new System.Windows.Forms.ToolStripButton();
			this.showEvidenceFromModpepButton = new System.Windows.Forms.ToolStripButton();
			this.showMsmsFromModpepButton = new System.Windows.Forms.ToolStripButton();
			this.showBestMsmsFromModpepButton = new System.Windows.Forms.ToolStripButton();
			this.evidenceTabPage = new System.Windows.Forms.TabPage();
			this.evidenceGridView = new BasicLib.Forms.Table.TableView();
			this.toolStrip6 = new System.Windows.Forms.ToolStrip();
			this.evidenceDisplayBestMsmsButton = new System.Windows.Forms.ToolStripButton();
			this.showInMapButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
			this.showProteinGroupFromEvidenceButton = new System.Windows.Forms.ToolStripButton();
			this.showPeptideFromEvidenceButton = new System.Windows.Forms.ToolStripButton();
			this.showModpepFromEvidenceButton = new System.Windows.Forms.ToolStripButton();
			this.showMsmsFromEvidenceButton = new System.Windows.Forms.ToolStripButton();
			this.showBestMsmsFromEvidenceButton = new System.Windows.Forms.ToolStripButton();
			this.msmsTabPage = new System.Windows.Forms.TabPage();
			this.msmsGridView = new BasicLib.Forms.Table.TableView();
			this.toolStrip7 = new System.Windows.Forms.ToolStrip();
			this.displayMs2Button2 = new System.Windows.Forms.ToolStripButton();
			this.exportButton2 = new System.Windows.Forms.ToolStripButton();
			this.copyPeakListButton2 = new System.Windows.Forms.ToolStripButton();
			this.exportPeakListButton2 = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
			this.showProteinGroupFromMsmsButton = new System.Windows.Forms.ToolStripButton();
			this.showPeptideFromMsmsButton = new System.Windows.Forms.ToolStripButton();
			this.showModpepFromMsmsButton = new System.Windows.Forms.ToolStripButton();
			this.showEvidenceFromMsmsButton = new System.Windows.Forms.ToolStripButton();
			this.aifMsmsTabPage = new System.Windows.Forms.TabPage();
			this.aifMsmsGridView = new BasicLib.Forms.Table.TableView();
			this.toolStrip8 = new System.Windows.Forms.ToolStrip();
			this.featuresTab = new System.Windows.Forms.TabPage();
			this.tabControl2 = new System.Windows.Forms.TabControl();
			this.tabPage4 = new System.Windows.Forms.TabPage();
			this.allFeaturesTableView = new BasicLib.Forms.Table.TableView();
			this.toolStrip9 = new System.Windows.Forms.ToolStrip();
			this.metadataTab = new System.Windows.Forms.TabPage();
			this.tableControlMetadata = new ViewerImpl.Forms.TableControlMetadata();
			this.tabPage3 = new System.Windows.Forms.TabPage();
			this.matchedFeaturesTableView = new BasicLib.Forms.Table.TableView();
			this.toolStrip10 = new System.Windows.Forms.ToolStrip();
			this.resultTabControl.SuspendLayout();
			this.scansTab.SuspendLayout();
			this.tabControl1.SuspendLayout();
			this.tabPage1.SuspendLayout();
			this.toolStrip1.SuspendLayout();
			this.tabPage2.SuspendLayout();
			this.toolStrip3.SuspendLayout();
			this.identificationsTab.SuspendLayout();
			this.identificationsTabControl.SuspendLayout();
			this.proteinGroupsTabPage.SuspendLayout();
			this.toolStrip2.SuspendLayout();
			this.peptideSequencesTabPage.SuspendLayout();
			this.toolStrip4.SuspendLayout();
			this.peptideModTabPage.SuspendLayout();
			this.toolStrip5.SuspendLayout();
			this.evidenceTabPage.SuspendLayout();
			this.toolStrip6.SuspendLayout();
			this.msmsTabPage.SuspendLayout();
			this.toolStrip7.SuspendLayout();
			this.aifMsmsTabPage.SuspendLayout();
			this.featuresTab.SuspendLayout();
			this.tabControl2.SuspendLayout();
			this.tabPage4.SuspendLayout();
			this.metadataTab.SuspendLayout();
			this.tabPage3.SuspendLayout();
			this.SuspendLayout();
			// 
			// resultTabControl
			// 
			this.resultTabControl.Controls.Add(this.scansTab);
			this.resultTabControl.Controls.Add(this.identificationsTab);
			this.resultTabControl.Controls.Add(this.featuresTab);
			this.resultTabControl.Controls.Add(this.metadataTab);
			this.resultTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.resultTabControl.Location = new System.Drawing.Point(0, 0);
			this.resultTabControl.Name = "resultTabControl";
			this.resultTabControl.SelectedIndex = 0;
			this.resultTabControl.Size = new System.Drawing.Size(794, 459);
			this.resultTabControl.TabIndex = 3;
			// 
			// scansTab
			// 
			this.scansTab.Controls.Add(this.tabControl1);
			this.scansTab.Location = new System.Drawing.Point(4, 22);
			this.scansTab.Margin = new System.Windows.Forms.Padding(0);
			this.scansTab.Name = "scansTab";
			this.scansTab.Size = new System.Drawing.Size(786, 433);
			this.scansTab.TabIndex = 12;
			this.scansTab.Text = "Scans";
			this.scansTab.UseVisualStyleBackColor = true;
			// 
			// tabControl1
			// 
			this.tabControl1.Controls.Add(this.tabPage1);
			this.tabControl1.Controls.Add(this.tabPage2);
			this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabControl1.Location = new System.Drawing.Point(0, 0);
			this.tabControl1.Margin = new System.Windows.Forms.Padding(0);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size(786, 433);
			this.tabControl1.TabIndex = 0;
			// 
			// tabPage1
			// 
			this.tabPage1.Controls.Add(this.msScansGridView);
			this.tabPage1.Controls.Add(this.toolStrip1);
			this.tabPage1.Location = new System.Drawing.Point(4, 22);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Size = new System.Drawing.Size(778, 407);
			this.tabPage1.TabIndex = 0;
			this.tabPage1.Text = "MS scans";
			this.tabPage1.UseVisualStyleBackColor = true;
			// 
			// msScansGridView
			// 
			this.msScansGridView.ColumnHeaderHeight = 47;
			this.msScansGridView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.msScansGridView.HasFilter = false;
			this.msScansGridView.HasHelp = true;
			this.msScansGridView.HasRemoveRowsMenuItems = true;
			this.msScansGridView.HasStatisticsMenuItem = true;
			this.msScansGridView.Location = new System.Drawing.Point(0, 25);
			this.msScansGridView.Margin = new System.Windows.Forms.Padding(0);
			this.msScansGridView.MultiSelect = true;
			this.msScansGridView.Name = "msScansGridView";
			this.msScansGridView.RowHeaderWidth = 70;
			this.msScansGridView.Size = new System.Drawing.Size(778, 382);
			this.msScansGridView.Sortable = true;
			this.msScansGridView.TabIndex = 4;
			this.msScansGridView.TableModel = null;
			this.msScansGridView.VisibleX = 0;
			this.msScansGridView.VisibleY = 0;
			// 
			// toolStrip1
			// 
			this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.displayMs1Button});
			this.toolStrip1.Location = new System.Drawing.Point(0, 0);
			this.toolStrip1.Name = "toolStrip1";
			this.toolStrip1.Size = new System.Drawing.Size(778, 25);
			this.toolStrip1.TabIndex = 5;
			this.toolStrip1.Text = "toolStrip1";
			// 
			// displayMs1Button
			// 
			this.displayMs1Button.CheckOnClick = true;
			this.displayMs1Button.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.displayMs1Button.Image = ((System.Drawing.Image)(resources.GetObject("displayMs1Button.Image")));
			this.displayMs1Button.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.displayMs1Button.Name = "displayMs1Button";
			this.displayMs1Button.Size = new System.Drawing.Size(23, 22);
			this.displayMs1Button.Text = "Display selected spectrum";
			this.displayMs1Button.Click += new System.EventHandler(this.DisplayMs1ButtonClick);
			// 
			// tabPage2
			// 
			this.tabPage2.Controls.Add(this.msmsScansGridView);
			this.tabPage2.Controls.Add(this.toolStrip3);
			this.tabPage2.Location = new System.Drawing.Point(4, 22);
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.Size = new System.Drawing.Size(778, 407);
			this.tabPage2.TabIndex = 1;
			this.tabPage2.Text = "MS/MS scans";
			this.tabPage2.UseVisualStyleBackColor = true;
			// 
			// msmsScansGridView
			// 
			this.msmsScansGridView.ColumnHeaderHeight = 47;
			this.msmsScansGridView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.msmsScansGridView.HasFilter = false;
			this.msmsScansGridView.HasHelp = true;
			this.msmsScansGridView.HasRemoveRowsMenuItems = true;
			this.msmsScansGridView.HasStatisticsMenuItem = true;
			this.msmsScansGridView.Location = new System.Drawing.Point(0, 25);
			this.msmsScansGridView.Margin = new System.Windows.Forms.Padding(0);
			this.msmsScansGridView.MultiSelect = true;
			this.msmsScansGridView.Name = "msmsScansGridView";
			this.msmsScansGridView.RowHeaderWidth = 70;
			this.msmsScansGridView.Size = new System.Drawing.Size(778, 382);
			this.msmsScansGridView.Sortable = true;
			this.msmsScansGridView.TabIndex = 1;
			this.msmsScansGridView.TableModel = null;
			this.msmsScansGridView.VisibleX = 0;
			this.msmsScansGridView.VisibleY = 0;
			// 
			// toolStrip3
			// 
			this.toolStrip3.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.displayMs2Button,
            this.exportButton,
            this.copyPeakListButton,
            this.exportPeakListButton,
            this.toolStripSeparator1,
            this.showMsmsFromMsmsScansButton});
			this.toolStrip3.Location = new System.Drawing.Point(0, 0);
			this.toolStrip3.Name = "toolStrip3";
			this.toolStrip3.Size = new System.Drawing.Size(778, 25);
			this.toolStrip3.TabIndex = 3;
			this.toolStrip3.Text = "toolStrip3";
			// 
			// displayMs2Button
			// 
			this.displayMs2Button.CheckOnClick = true;
			this.displayMs2Button.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.displayMs2Button.Image = ((System.Drawing.Image)(resources.GetObject("displayMs2Button.Image")));
			this.displayMs2Button.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.displayMs2Button.Name = "displayMs2Button";
			this.displayMs2Button.Size = new System.Drawing.Size(23, 22);
			this.displayMs2Button.Text = "Display selected spectrum";
			this.displayMs2Button.Click += new System.EventHandler(this.DisplayMs2ButtonClick);
			// 
			// exportButton
			// 
			this.exportButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.exportButton.Image = ((System.Drawing.Image)(resources.GetObject("exportButton.Image")));
			this.exportButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.exportButton.Name = "exportButton";
			this.exportButton.Size = new System.Drawing.Size(23, 22);
			this.exportButton.Text = "Export images";
			this.exportButton.Click += new System.EventHandler(this.ExportMsmsScansButtonClick);
			// 
			// copyPeakListButton
			// 
			this.copyPeakListButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.copyPeakListButton.Image = ((System.Drawing.Image)(resources.GetObject("copyPeakListButton.Image")));
			this.copyPeakListButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.copyPeakListButton.Name = "copyPeakListButton";
			this.copyPeakListButton.Size = new System.Drawing.Size(23, 22);
			this.copyPeakListButton.Text = "Copy peak list to clipboard";
			this.copyPeakListButton.Click += new System.EventHandler(this.CopyPeakListMsmsScansButtonClick);
			// 
			// exportPeakListButton
			// 
			this.exportPeakListButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.exportPeakListButton.Image = ((System.Drawing.Image)(resources.GetObject("exportPeakListButton.Image")));
			this.exportPeakListButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.exportPeakListButton.Name = "exportPeakListButton";
			this.exportPeakListButton.Size = new System.Drawing.Size(23, 22);
			this.exportPeakListButton.Text = "Export peak list";
			this.exportPeakListButton.Click += new System.EventHandler(this.ExportPeakListMsmsScansButtonClick);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
			// 
			// showMsmsFromMsmsScansButton
			// 
			this.showMsmsFromMsmsScansButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showMsmsFromMsmsScansButton.Image = ((System.Drawing.Image)(resources.GetObject("showMsmsFromMsmsScansButton.Image")));
			this.showMsmsFromMsmsScansButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showMsmsFromMsmsScansButton.Name = "showMsmsFromMsmsScansButton";
			this.showMsmsFromMsmsScansButton.Size = new System.Drawing.Size(23, 22);
			this.showMsmsFromMsmsScansButton.Text = "Show in MS/MS table";
			this.showMsmsFromMsmsScansButton.Click += new System.EventHandler(this.ShowMsmsFromMsmsScansButtonClick);
			// 
			// identificationsTab
			// 
			this.identificationsTab.Controls.Add(this.identificationsTabControl);
			this.identificationsTab.Location = new System.Drawing.Point(4, 22);
			this.identificationsTab.Margin = new System.Windows.Forms.Padding(0);
			this.identificationsTab.Name = "identificationsTab";
			this.identificationsTab.Size = new System.Drawing.Size(786, 433);
			this.identificationsTab.TabIndex = 0;
			this.identificationsTab.Text = "Identifications";
			this.identificationsTab.UseVisualStyleBackColor = true;
			// 
			// identificationsTabControl
			// 
			this.identificationsTabControl.Controls.Add(this.proteinGroupsTabPage);
			this.identificationsTabControl.Controls.Add(this.peptideSequencesTabPage);
			this.identificationsTabControl.Controls.Add(this.peptideModTabPage);
			this.identificationsTabControl.Controls.Add(this.evidenceTabPage);
			this.identificationsTabControl.Controls.Add(this.msmsTabPage);
			this.identificationsTabControl.Controls.Add(this.aifMsmsTabPage);
			this.identificationsTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.identificationsTabControl.Location = new System.Drawing.Point(0, 0);
			this.identificationsTabControl.Margin = new System.Windows.Forms.Padding(0);
			this.identificationsTabControl.Name = "identificationsTabControl";
			this.identificationsTabControl.SelectedIndex = 0;
			this.identificationsTabControl.Size = new System.Drawing.Size(786, 433);
			this.identificationsTabControl.TabIndex = 1;
			// 
			// proteinGroupsTabPage
			// 
			this.proteinGroupsTabPage.Controls.Add(this.proteinGroupsGridView);
			this.proteinGroupsTabPage.Controls.Add(this.toolStrip2);
			this.proteinGroupsTabPage.Location = new System.Drawing.Point(4, 22);
			this.proteinGroupsTabPage.Margin = new System.Windows.Forms.Padding(0);
			this.proteinGroupsTabPage.Name = "proteinGroupsTabPage";
			this.proteinGroupsTabPage.Size = new System.Drawing.Size(778, 407);
			this.proteinGroupsTabPage.TabIndex = 0;
			this.proteinGroupsTabPage.Text = "Protein groups";
			this.proteinGroupsTabPage.UseVisualStyleBackColor = true;
			// 
			// proteinGroupsGridView
			// 
			this.proteinGroupsGridView.ColumnHeaderHeight = 47;
			this.proteinGroupsGridView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.proteinGroupsGridView.HasFilter = false;
			this.proteinGroupsGridView.HasHelp = true;
			this.proteinGroupsGridView.HasRemoveRowsMenuItems = true;
			this.proteinGroupsGridView.HasStatisticsMenuItem = true;
			this.proteinGroupsGridView.Location = new System.Drawing.Point(0, 25);
			this.proteinGroupsGridView.Margin = new System.Windows.Forms.Padding(0);
			this.proteinGroupsGridView.MultiSelect = true;
			this.proteinGroupsGridView.Name = "proteinGroupsGridView";
			this.proteinGroupsGridView.RowHeaderWidth = 70;
			this.proteinGroupsGridView.Size = new System.Drawing.Size(778, 382);
			this.proteinGroupsGridView.Sortable = true;
			this.proteinGroupsGridView.TabIndex = 0;
			this.proteinGroupsGridView.TableModel = null;
			this.proteinGroupsGridView.VisibleX = 0;
			this.proteinGroupsGridView.VisibleY = 0;
			// 
			// toolStrip2
			// 
			this.toolStrip2.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.showProteinSequencesButton,
            this.toolStripSeparator2,
            this.showPeptideFromProteinGroupButton,
            this.showModPeptideFromProteinGroupButton,
            this.showEvidenceFromProteinGroupButton,
            this.showMsmsFromProteinGroupButton,
            this.showBestMsmsFromProteinGroupButton});
			this.toolStrip2.Location = new System.Drawing.Point(0, 0);
			this.toolStrip2.Name = "toolStrip2";
			this.toolStrip2.Size = new System.Drawing.Size(778, 25);
			this.toolStrip2.TabIndex = 1;
			this.toolStrip2.Text = "toolStrip2";
			// 
			// showProteinSequencesButton
			// 
			this.showProteinSequencesButton.Checked = true;
			this.showProteinSequencesButton.CheckOnClick = true;
			this.showProteinSequencesButton.CheckState = System.Windows.Forms.CheckState.Checked;
			this.showProteinSequencesButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showProteinSequencesButton.Image = ((System.Drawing.Image)(resources.GetObject("showProteinSequencesButton.Image")));
			this.showProteinSequencesButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showProteinSequencesButton.Name = "showProteinSequencesButton";
			this.showProteinSequencesButton.Size = new System.Drawing.Size(23, 22);
			this.showProteinSequencesButton.Text = "Show protein sequences";
			this.showProteinSequencesButton.Click += new System.EventHandler(this.ShowProteinSequencesButtonClick);
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
			// 
			// showPeptideFromProteinGroupButton
			// 
			this.showPeptideFromProteinGroupButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showPeptideFromProteinGroupButton.Image = ((System.Drawing.Image)(resources.GetObject("showPeptideFromProteinGroupButton.Image")));
			this.showPeptideFromProteinGroupButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showPeptideFromProteinGroupButton.Name = "showPeptideFromProteinGroupButton";
			this.showPeptideFromProteinGroupButton.Size = new System.Drawing.Size(23, 22);
			this.showPeptideFromProteinGroupButton.Text = "Show in peptide table";
			this.showPeptideFromProteinGroupButton.Click += new System.EventHandler(this.ShowPeptideFromProteinGroupButtonClick);
			// 
			// showModPeptideFromProteinGroupButton
			// 
			this.showModPeptideFromProteinGroupButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showModPeptideFromProteinGroupButton.Image = ((System.Drawing.Image)(resources.GetObject("showModPeptideFromProteinGroupButton.Image")));
			this.showModPeptideFromProteinGroupButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showModPeptideFromProteinGroupButton.Name = "showModPeptideFromProteinGroupButton";
			this.showModPeptideFromProteinGroupButton.Size = new System.Drawing.Size(23, 22);
			this.showModPeptideFromProteinGroupButton.Text = "Show in modification-specific table";
			this.showModPeptideFromProteinGroupButton.Click += new System.EventHandler(this.ShowModPeptideFromProteinGroupButtonClick);
			// 
			// showEvidenceFromProteinGroupButton
			// 
			this.showEvidenceFromProteinGroupButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showEvidenceFromProteinGroupButton.Image = ((System.Drawing.Image)(resources.GetObject("showEvidenceFromProteinGroupButton.Image")));
			this.showEvidenceFromProteinGroupButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showEvidenceFromProteinGroupButton.Name = "showEvidenceFromProteinGroupButton";
			this.showEvidenceFromProteinGroupButton.Size = new System.Drawing.Size(23, 22);
			this.showEvidenceFromProteinGroupButton.Text = "Show in evidence table";
			this.showEvidenceFromProteinGroupButton.Click += new System.EventHandler(this.ShowEvidenceFromProteinGroupButtonClick);
			// 
			// showMsmsFromProteinGroupButton
			// 
			this.showMsmsFromProteinGroupButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showMsmsFromProteinGroupButton.Image = ((System.Drawing.Image)(resources.GetObject("showMsmsFromProteinGroupButton.Image")));
			this.showMsmsFromProteinGroupButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showMsmsFromProteinGroupButton.Name = "showMsmsFromProteinGroupButton";
			this.showMsmsFromProteinGroupButton.Size = new System.Drawing.Size(23, 22);
			this.showMsmsFromProteinGroupButton.Text = "Show in MS/MS table";
			this.showMsmsFromProteinGroupButton.Click += new System.EventHandler(this.ShowMsmsFromProteinGroupButtonClick);
			// 
			// showBestMsmsFromProteinGroupButton
			// 
			this.showBestMsmsFromProteinGroupButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showBestMsmsFromProteinGroupButton.Image = ((System.Drawing.Image)(resources.GetObject("showBestMsmsFromProteinGroupButton.Image")));
			this.showBestMsmsFromProteinGroupButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showBestMsmsFromProteinGroupButton.Name = "showBestMsmsFromProteinGroupButton";
			this.showBestMsmsFromProteinGroupButton.Size = new System.Drawing.Size(23, 22);
			this.showBestMsmsFromProteinGroupButton.Text = "Show best in MS/MS table";
			this.showBestMsmsFromProteinGroupButton.Click += new System.EventHandler(this.ShowBestMsmsFromProteinGroupButtonClick);
			// 
			// peptideSequencesTabPage
			// 
			this.peptideSequencesTabPage.Controls.Add(this.peptidesGridView);
			this.peptideSequencesTabPage.Controls.Add(this.toolStrip4);
			this.peptideSequencesTabPage.Location = new System.Drawing.Point(4, 22);
			this.peptideSequencesTabPage.Margin = new System.Windows.Forms.Padding(0);
			this.peptideSequencesTabPage.Name = "peptideSequencesTabPage";
			this.peptideSequencesTabPage.Size = new System.Drawing.Size(778, 407);
			this.peptideSequencesTabPage.TabIndex = 1;
			this.peptideSequencesTabPage.Text = "Peptides";
			this.peptideSequencesTabPage.UseVisualStyleBackColor = true;
			// 
			// peptidesGridView
			// 
			this.peptidesGridView.ColumnHeaderHeight = 47;
			this.peptidesGridView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.peptidesGridView.HasFilter = false;
			this.peptidesGridView.HasHelp = true;
			this.peptidesGridView.HasRemoveRowsMenuItems = true;
			this.peptidesGridView.HasStatisticsMenuItem = true;
			this.peptidesGridView.Location = new System.Drawing.Point(0, 25);
			this.peptidesGridView.Margin = new System.Windows.Forms.Padding(0);
			this.peptidesGridView.MultiSelect = true;
			this.peptidesGridView.Name = "peptidesGridView";
			this.peptidesGridView.RowHeaderWidth = 70;
			this.peptidesGridView.Size = new System.Drawing.Size(778, 382);
			this.peptidesGridView.Sortable = true;
			this.peptidesGridView.TabIndex = 0;
			this.peptidesGridView.TableModel = null;
			this.peptidesGridView.VisibleX = 0;
			this.peptidesGridView.VisibleY = 0;
			// 
			// toolStrip4
			// 
			this.toolStrip4.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.peptideDisplayBestMsmsButton,
            this.toolStripSeparator3,
            this.showProteinGrouFromPeptideButton,
            this.showModPepFromPeptideButton,
            this.showEvidenceFromPeptideButton,
            this.showMsmsFromPeptideButton,
            this.showBestMsmsFromPeptideButton});
			this.toolStrip4.Location = new System.Drawing.Point(0, 0);
			this.toolStrip4.Name = "toolStrip4";
			this.toolStrip4.Size = new System.Drawing.Size(778, 25);
			this.toolStrip4.TabIndex = 1;
			this.toolStrip4.Text = "toolStrip4";
			// 
			// peptideDisplayBestMsmsButton
			// 
			this.peptideDisplayBestMsmsButton.CheckOnClick = true;
			this.peptideDisplayBestMsmsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.peptideDisplayBestMsmsButton.Image = ((System.Drawing.Image)(resources.GetObject("peptideDisplayBestMsmsButton.Image")));
			this.peptideDisplayBestMsmsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.peptideDisplayBestMsmsButton.Name = "peptideDisplayBestMsmsButton";
			this.peptideDisplayBestMsmsButton.Size = new System.Drawing.Size(23, 22);
			this.peptideDisplayBestMsmsButton.Text = "Display best spectrum";
			this.peptideDisplayBestMsmsButton.Click += new System.EventHandler(this.PeptideDisplayBestMsmsButtonClick);
			// 
			// toolStripSeparator3
			// 
			this.toolStripSeparator3.Name = "toolStripSeparator3";
			this.toolStripSeparator3.Size = new System.Drawing.Size(6, 25);
			// 
			// showProteinGrouFromPeptideButton
			// 
			this.showProteinGrouFromPeptideButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showProteinGrouFromPeptideButton.Image = ((System.Drawing.Image)(resources.GetObject("showProteinGrouFromPeptideButton.Image")));
			this.showProteinGrouFromPeptideButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showProteinGrouFromPeptideButton.Name = "showProteinGrouFromPeptideButton";
			this.showProteinGrouFromPeptideButton.Size = new System.Drawing.Size(23, 22);
			this.showProteinGrouFromPeptideButton.Text = "Show in protein group table";
			this.showProteinGrouFromPeptideButton.Click += new System.EventHandler(this.ShowProteinGrouFromPeptideButtonClick);
			// 
			// showModPepFromPeptideButton
			// 
			this.showModPepFromPeptideButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showModPepFromPeptideButton.Image = ((System.Drawing.Image)(resources.GetObject("showModPepFromPeptideButton.Image")));
			this.showModPepFromPeptideButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showModPepFromPeptideButton.Name = "showModPepFromPeptideButton";
			this.showModPepFromPeptideButton.Size = new System.Drawing.Size(23, 22);
			this.showModPepFromPeptideButton.Text = "Show in modification-specific peptide table";
			this.showModPepFromPeptideButton.Click += new System.EventHandler(this.ShowModPepFromPeptideButtonClick);
			// 
			// showEvidenceFromPeptideButton
			// 
			this.showEvidenceFromPeptideButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showEvidenceFromPeptideButton.Image = ((System.Drawing.Image)(resources.GetObject("showEvidenceFromPeptideButton.Image")));
			this.showEvidenceFromPeptideButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showEvidenceFromPeptideButton.Name = "showEvidenceFromPeptideButton";
			this.showEvidenceFromPeptideButton.Size = new System.Drawing.Size(23, 22);
			this.showEvidenceFromPeptideButton.Text = "Show in evidence table";
			this.showEvidenceFromPeptideButton.Click += new System.EventHandler(this.ShowEvidenceFromPeptideButtonClick);
			// 
			// showMsmsFromPeptideButton
			// 
			this.showMsmsFromPeptideButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showMsmsFromPeptideButton.Image = ((System.Drawing.Image)(resources.GetObject("showMsmsFromPeptideButton.Image")));
			this.showMsmsFromPeptideButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showMsmsFromPeptideButton.Name = "showMsmsFromPeptideButton";
			this.showMsmsFromPeptideButton.Size = new System.Drawing.Size(23, 22);
			this.showMsmsFromPeptideButton.Text = "Show in MS/MS table";
			this.showMsmsFromPeptideButton.Click += new System.EventHandler(this.ShowMsmsFromPeptideButtonClick);
			// 
			// showBestMsmsFromPeptideButton
			// 
			this.showBestMsmsFromPeptideButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showBestMsmsFromPeptideButton.Image = ((System.Drawing.Image)(resources.GetObject("showBestMsmsFromPeptideButton.Image")));
			this.showBestMsmsFromPeptideButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showBestMsmsFromPeptideButton.Name = "showBestMsmsFromPeptideButton";
			this.showBestMsmsFromPeptideButton.Size = new System.Drawing.Size(23, 22);
			this.showBestMsmsFromPeptideButton.Text = "Show best in MS/MS table";
			this.showBestMsmsFromPeptideButton.Click += new System.EventHandler(this.ShowBestMsmsFromPeptideButtonClick);
			// 
			// peptideModTabPage
			// 
			this.peptideModTabPage.Controls.Add(this.modifiedPeptidesGridView);
			this.peptideModTabPage.Controls.Add(this.toolStrip5);
			this.peptideModTabPage.Location = new System.Drawing.Point(4, 22);
			this.peptideModTabPage.Margin = new System.Windows.Forms.Padding(0);
			this.peptideModTabPage.Name = "peptideModTabPage";
			this.peptideModTabPage.Size = new System.Drawing.Size(778, 407);
			this.peptideModTabPage.TabIndex = 2;
			this.peptideModTabPage.Text = "Modification-specific peptides";
			this.peptideModTabPage.UseVisualStyleBackColor = true;
			// 
			// modifiedPeptidesGridView
			// 
			this.modifiedPeptidesGridView.ColumnHeaderHeight = 47;
			this.modifiedPeptidesGridView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.modifiedPeptidesGridView.HasFilter = false;
			this.modifiedPeptidesGridView.HasHelp = true;
			this.modifiedPeptidesGridView.HasRemoveRowsMenuItems = true;
			this.modifiedPeptidesGridView.HasStatisticsMenuItem = true;
			this.modifiedPeptidesGridView.Location = new System.Drawing.Point(0, 25);
			this.modifiedPeptidesGridView.Margin = new System.Windows.Forms.Padding(0);
			this.modifiedPeptidesGridView.MultiSelect = true;
			this.modifiedPeptidesGridView.Name = "modifiedPeptidesGridView";
			this.modifiedPeptidesGridView.RowHeaderWidth = 70;
			this.modifiedPeptidesGridView.Size = new System.Drawing.Size(778, 382);
			this.modifiedPeptidesGridView.Sortable = true;
			this.modifiedPeptidesGridView.TabIndex = 0;
			this.modifiedPeptidesGridView.TableModel = null;
			this.modifiedPeptidesGridView.VisibleX = 0;
			this.modifiedPeptidesGridView.VisibleY = 0;
			// 
			// toolStrip5
			// 
			this.toolStrip5.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.modpepDisplayBestMsmsButton,
            this.toolStripSeparator4,
            this.showProteinGroupFromModpepButton,
            this.showPeptideFromModpepButton,
            this.showEvidenceFromModpepButton,
            this.showMsmsFromModpepButton,
            this.showBestMsmsFromModpepButton});
			this.toolStrip5.Location = new System.Drawing.Point(0, 0);
			this.toolStrip5.Name = "toolStrip5";
			this.toolStrip5.Size = new System.Drawing.Size(778, 25);
			this.toolStrip5.TabIndex = 1;
			this.toolStrip5.Text = "toolStrip5";
			// 
			// modpepDisplayBestMsmsButton
			// 
			this.modpepDisplayBestMsmsButton.CheckOnClick = true;
			this.modpepDisplayBestMsmsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.modpepDisplayBestMsmsButton.Image = ((System.Drawing.Image)(resources.GetObject("modpepDisplayBestMsmsButton.Image")));
			this.modpepDisplayBestMsmsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.modpepDisplayBestMsmsButton.Name = "modpepDisplayBestMsmsButton";
			this.modpepDisplayBestMsmsButton.Size = new System.Drawing.Size(23, 22);
			this.modpepDisplayBestMsmsButton.Text = "Display best spectrum";
			this.modpepDisplayBestMsmsButton.Click += new System.EventHandler(this.ModpepDisplayBestMsmsButtonClick);
			// 
			// toolStripSeparator4
			// 
			this.toolStripSeparator4.Name = "toolStripSeparator4";
			this.toolStripSeparator4.Size = new System.Drawing.Size(6, 25);
			// 
			// showProteinGroupFromModpepButton
			// 
			this.showProteinGroupFromModpepButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showProteinGroupFromModpepButton.Image = ((System.Drawing.Image)(resources.GetObject("showProteinGroupFromModpepButton.Image")));
			this.showProteinGroupFromModpepButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showProteinGroupFromModpepButton.Name = "showProteinGroupFromModpepButton";
			this.showProteinGroupFromModpepButton.Size = new System.Drawing.Size(23, 22);
			this.showProteinGroupFromModpepButton.Text = "Show in protein group table";
			this.showProteinGroupFromModpepButton.Click += new System.EventHandler(this.ShowProteinGroupFromModpepButtonClick);
			// 
			// showPeptideFromModpepButton
			// 
			this.showPeptideFromModpepButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showPeptideFromModpepButton.Image = ((System.Drawing.Image)(resources.GetObject("showPeptideFromModpepButton.Image")));
			this.showPeptideFromModpepButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showPeptideFromModpepButton.Name = "showPeptideFromModpepButton";
			this.showPeptideFromModpepButton.Size = new System.Drawing.Size(23, 22);
			this.showPeptideFromModpepButton.Text = "Show in peptide table";
			this.showPeptideFromModpepButton.Click += new System.EventHandler(this.ShowPeptideFromModpepButtonClick);
			// 
			// showEvidenceFromModpepButton
			// 
			this.showEvidenceFromModpepButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showEvidenceFromModpepButton.Image = ((System.Drawing.Image)(resources.GetObject("showEvidenceFromModpepButton.Image")));
			this.showEvidenceFromModpepButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showEvidenceFromModpepButton.Name = "showEvidenceFromModpepButton";
			this.showEvidenceFromModpepButton.Size = new System.Drawing.Size(23, 22);
			this.showEvidenceFromModpepButton.Text = "Show in evidence table";
			this.showEvidenceFromModpepButton.Click += new System.EventHandler(this.ShowEvidenceFromModpepButtonClick);
			// 
			// showMsmsFromModpepButton
			// 
			this.showMsmsFromModpepButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showMsmsFromModpepButton.Image = ((System.Drawing.Image)(resources.GetObject("showMsmsFromModpepButton.Image")));
			this.showMsmsFromModpepButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showMsmsFromModpepButton.Name = "showMsmsFromModpepButton";
			this.showMsmsFromModpepButton.Size = new System.Drawing.Size(23, 22);
			this.showMsmsFromModpepButton.Text = "Show in MS/MS table";
			this.showMsmsFromModpepButton.Click += new System.EventHandler(this.ShowMsmsFromModpepButtonClick);
			// 
			// showBestMsmsFromModpepButton
			// 
			this.showBestMsmsFromModpepButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showBestMsmsFromModpepButton.Image = ((System.Drawing.Image)(resources.GetObject("showBestMsmsFromModpepButton.Image")));
			this.showBestMsmsFromModpepButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showBestMsmsFromModpepButton.Name = "showBestMsmsFromModpepButton";
			this.showBestMsmsFromModpepButton.Size = new System.Drawing.Size(23, 22);
			this.showBestMsmsFromModpepButton.Text = "Show best in MS/MS table";
			this.showBestMsmsFromModpepButton.Click += new System.EventHandler(this.ShowBestMsmsFromModpepButtonClick);
			// 
			// evidenceTabPage
			// 
			this.evidenceTabPage.Controls.Add(this.evidenceGridView);
			this.evidenceTabPage.Controls.Add(this.toolStrip6);
			this.evidenceTabPage.Location = new System.Drawing.Point(4, 22);
			this.evidenceTabPage.Margin = new System.Windows.Forms.Padding(0);
			this.evidenceTabPage.Name = "evidenceTabPage";
			this.evidenceTabPage.Size = new System.Drawing.Size(778, 407);
			this.evidenceTabPage.TabIndex = 3;
			this.evidenceTabPage.Text = "Evidence";
			this.evidenceTabPage.UseVisualStyleBackColor = true;
			// 
			// evidenceGridView
			// 
			this.evidenceGridView.ColumnHeaderHeight = 47;
			this.evidenceGridView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.evidenceGridView.HasFilter = false;
			this.evidenceGridView.HasHelp = true;
			this.evidenceGridView.HasRemoveRowsMenuItems = true;
			this.evidenceGridView.HasStatisticsMenuItem = true;
			this.evidenceGridView.Location = new System.Drawing.Point(0, 25);
			this.evidenceGridView.Margin = new System.Windows.Forms.Padding(0);
			this.evidenceGridView.MultiSelect = true;
			this.evidenceGridView.Name = "evidenceGridView";
			this.evidenceGridView.RowHeaderWidth = 70;
			this.evidenceGridView.Size = new System.Drawing.Size(778, 382);
			this.evidenceGridView.Sortable = true;
			this.evidenceGridView.TabIndex = 0;
			this.evidenceGridView.TableModel = null;
			this.evidenceGridView.VisibleX = 0;
			this.evidenceGridView.VisibleY = 0;
			// 
			// toolStrip6
			// 
			this.toolStrip6.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.evidenceDisplayBestMsmsButton,
            this.showInMapButton,
            this.toolStripSeparator5,
            this.showProteinGroupFromEvidenceButton,
            this.showPeptideFromEvidenceButton,
            this.showModpepFromEvidenceButton,
            this.showMsmsFromEvidenceButton,
            this.showBestMsmsFromEvidenceButton});
			this.toolStrip6.Location = new System.Drawing.Point(0, 0);
			this.toolStrip6.Name = "toolStrip6";
			this.toolStrip6.Size = new System.Drawing.Size(778, 25);
			this.toolStrip6.TabIndex = 1;
			this.toolStrip6.Text = "toolStrip6";
			// 
			// evidenceDisplayBestMsmsButton
			// 
			this.evidenceDisplayBestMsmsButton.CheckOnClick = true;
			this.evidenceDisplayBestMsmsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.evidenceDisplayBestMsmsButton.Image = ((System.Drawing.Image)(resources.GetObject("evidenceDisplayBestMsmsButton.Image")));
			this.evidenceDisplayBestMsmsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.evidenceDisplayBestMsmsButton.Name = "evidenceDisplayBestMsmsButton";
			this.evidenceDisplayBestMsmsButton.Size = new System.Drawing.Size(23, 22);
			this.evidenceDisplayBestMsmsButton.Text = "Display best spectrum";
			this.evidenceDisplayBestMsmsButton.Click += new System.EventHandler(this.EvidenceDisplayBestMsmsButtonClick);
			// 
			// showInMapButton
			// 
			this.showInMapButton.CheckOnClick = true;
			this.showInMapButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showInMapButton.Image = ((System.Drawing.Image)(resources.GetObject("showInMapButton.Image")));
			this.showInMapButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showInMapButton.Name = "showInMapButton";
			this.showInMapButton.Size = new System.Drawing.Size(23, 22);
			this.showInMapButton.Text = "Show in map";
			this.showInMapButton.Click += new System.EventHandler(this.ShowInMapButtonClick);
			// 
			// toolStripSeparator5
			// 
			this.toolStripSeparator5.Name = "toolStripSeparator5";
			this.toolStripSeparator5.Size = new System.Drawing.Size(6, 25);
			// 
			// showProteinGroupFromEvidenceButton
			// 
			this.showProteinGroupFromEvidenceButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showProteinGroupFromEvidenceButton.Image = ((System.Drawing.Image)(resources.GetObject("showProteinGroupFromEvidenceButton.Image")));
			this.showProteinGroupFromEvidenceButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showProteinGroupFromEvidenceButton.Name = "showProteinGroupFromEvidenceButton";
			this.showProteinGroupFromEvidenceButton.Size = new System.Drawing.Size(23, 22);
			this.showProteinGroupFromEvidenceButton.Text = "Show in protein group table";
			this.showProteinGroupFromEvidenceButton.Click += new System.EventHandler(this.ShowProteinGroupFromEvidenceButtonClick);
			// 
			// showPeptideFromEvidenceButton
			// 
			this.showPeptideFromEvidenceButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showPeptideFromEvidenceButton.Image = ((System.Drawing.Image)(resources.GetObject("showPeptideFromEvidenceButton.Image")));
			this.showPeptideFromEvidenceButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showPeptideFromEvidenceButton.Name = "showPeptideFromEvidenceButton";
			this.showPeptideFromEvidenceButton.Size = new System.Drawing.Size(23, 22);
			this.showPeptideFromEvidenceButton.Text = "Show in peptide table";
			this.showPeptideFromEvidenceButton.Click += new System.EventHandler(this.ShowPeptideFromEvidenceButtonClick);
			// 
			// showModpepFromEvidenceButton
			// 
			this.showModpepFromEvidenceButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showModpepFromEvidenceButton.Image = ((System.Drawing.Image)(resources.GetObject("showModpepFromEvidenceButton.Image")));
			this.showModpepFromEvidenceButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showModpepFromEvidenceButton.Name = "showModpepFromEvidenceButton";
			this.showModpepFromEvidenceButton.Size = new System.Drawing.Size(23, 22);
			this.showModpepFromEvidenceButton.Text = "Show in modification-specific peptide table";
			this.showModpepFromEvidenceButton.Click += new System.EventHandler(this.ShowModpepFromEvidenceButtonClick);
			// 
			// showMsmsFromEvidenceButton
			// 
			this.showMsmsFromEvidenceButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showMsmsFromEvidenceButton.Image = ((System.Drawing.Image)(resources.GetObject("showMsmsFromEvidenceButton.Image")));
			this.showMsmsFromEvidenceButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showMsmsFromEvidenceButton.Name = "showMsmsFromEvidenceButton";
			this.showMsmsFromEvidenceButton.Size = new System.Drawing.Size(23, 22);
			this.showMsmsFromEvidenceButton.Text = "Show in MS/MS table";
			this.showMsmsFromEvidenceButton.Click += new System.EventHandler(this.ShowMsmsFromEvidenceButtonClick);
			// 
			// showBestMsmsFromEvidenceButton
			// 
			this.showBestMsmsFromEvidenceButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showBestMsmsFromEvidenceButton.Image = ((System.Drawing.Image)(resources.GetObject("showBestMsmsFromEvidenceButton.Image")));
			this.showBestMsmsFromEvidenceButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showBestMsmsFromEvidenceButton.Name = "showBestMsmsFromEvidenceButton";
			this.showBestMsmsFromEvidenceButton.Size = new System.Drawing.Size(23, 22);
			this.showBestMsmsFromEvidenceButton.Text = "Show best in MS/MS table";
			this.showBestMsmsFromEvidenceButton.Click += new System.EventHandler(this.ShowBestMsmsFromEvidenceButtonClick);
			// 
			// msmsTabPage
			// 
			this.msmsTabPage.Controls.Add(this.msmsGridView);
			this.msmsTabPage.Controls.Add(this.toolStrip7);
			this.msmsTabPage.Location = new System.Drawing.Point(4, 22);
			this.msmsTabPage.Margin = new System.Windows.Forms.Padding(0);
			this.msmsTabPage.Name = "msmsTabPage";
			this.msmsTabPage.Size = new System.Drawing.Size(778, 407);
			this.msmsTabPage.TabIndex = 4;
			this.msmsTabPage.Text = "MS/MS";
			this.msmsTabPage.UseVisualStyleBackColor = true;
			// 
			// msmsGridView
			// 
			this.msmsGridView.ColumnHeaderHeight = 47;
			this.msmsGridView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.msmsGridView.HasFilter = false;
			this.msmsGridView.HasHelp = true;
			this.msmsGridView.HasRemoveRowsMenuItems = true;
			this.msmsGridView.HasStatisticsMenuItem = true;
			this.msmsGridView.Location = new System.Drawing.Point(0, 25);
			this.msmsGridView.Margin = new System.Windows.Forms.Padding(0);
			this.msmsGridView.MultiSelect = true;
			this.msmsGridView.Name = "msmsGridView";
			this.msmsGridView.RowHeaderWidth = 70;
			this.msmsGridView.Size = new System.Drawing.Size(778, 382);
			this.msmsGridView.Sortable = true;
			this.msmsGridView.TabIndex = 0;
			this.msmsGridView.TableModel = null;
			this.msmsGridView.VisibleX = 0;
			this.msmsGridView.VisibleY = 0;
			// 
			// toolStrip7
			// 
			this.toolStrip7.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.displayMs2Button2,
            this.exportButton2,
            this.copyPeakListButton2,
            this.exportPeakListButton2,
            this.toolStripSeparator6,
            this.showProteinGroupFromMsmsButton,
            this.showPeptideFromMsmsButton,
            this.showModpepFromMsmsButton,
            this.showEvidenceFromMsmsButton});
			this.toolStrip7.Location = new System.Drawing.Point(0, 0);
			this.toolStrip7.Name = "toolStrip7";
			this.toolStrip7.Size = new System.Drawing.Size(778, 25);
			this.toolStrip7.TabIndex = 1;
			this.toolStrip7.Text = "toolStrip7";
			// 
			// displayMs2Button2
			// 
			this.displayMs2Button2.CheckOnClick = true;
			this.displayMs2Button2.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.displayMs2Button2.Image = ((System.Drawing.Image)(resources.GetObject("displayMs2Button2.Image")));
			this.displayMs2Button2.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.displayMs2Button2.Name = "displayMs2Button2";
			this.displayMs2Button2.Size = new System.Drawing.Size(23, 22);
			this.displayMs2Button2.Text = "Display selected spectrum";
			this.displayMs2Button2.Click += new System.EventHandler(this.DisplayMs2Button2Click);
			// 
			// exportButton2
			// 
			this.exportButton2.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.exportButton2.Image = ((System.Drawing.Image)(resources.GetObject("exportButton2.Image")));
			this.exportButton2.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.exportButton2.Name = "exportButton2";
			this.exportButton2.Size = new System.Drawing.Size(23, 22);
			this.exportButton2.Text = "Export images";
			this.exportButton2.Click += new System.EventHandler(this.ExportButton2Click);
			// 
			// copyPeakListButton2
			// 
			this.copyPeakListButton2.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.copyPeakListButton2.Image = ((System.Drawing.Image)(resources.GetObject("copyPeakListButton2.Image")));
			this.copyPeakListButton2.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.copyPeakListButton2.Name = "copyPeakListButton2";
			this.copyPeakListButton2.Size = new System.Drawing.Size(23, 22);
			this.copyPeakListButton2.Text = "Copy peak list to clipboard";
			this.copyPeakListButton2.Click += new System.EventHandler(this.CopyPeakListButton2Click);
			// 
			// exportPeakListButton2
			// 
			this.exportPeakListButton2.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.exportPeakListButton2.Image = ((System.Drawing.Image)(resources.GetObject("exportPeakListButton2.Image")));
			this.exportPeakListButton2.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.exportPeakListButton2.Name = "exportPeakListButton2";
			this.exportPeakListButton2.Size = new System.Drawing.Size(23, 22);
			this.exportPeakListButton2.Text = "Export peak list";
			this.exportPeakListButton2.Click += new System.EventHandler(this.ExportPeakListButton2Click);
			// 
			// toolStripSeparator6
			// 
			this.toolStripSeparator6.Name = "toolStripSeparator6";
			this.toolStripSeparator6.Size = new System.Drawing.Size(6, 25);
			// 
			// showProteinGroupFromMsmsButton
			// 
			this.showProteinGroupFromMsmsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showProteinGroupFromMsmsButton.Image = ((System.Drawing.Image)(resources.GetObject("showProteinGroupFromMsmsButton.Image")));
			this.showProteinGroupFromMsmsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showProteinGroupFromMsmsButton.Name = "showProteinGroupFromMsmsButton";
			this.showProteinGroupFromMsmsButton.Size = new System.Drawing.Size(23, 22);
			this.showProteinGroupFromMsmsButton.Text = "Show in protein group table";
			this.showProteinGroupFromMsmsButton.Click += new System.EventHandler(this.ShowProteinGroupFromMsmsButtonClick);
			// 
			// showPeptideFromMsmsButton
			// 
			this.showPeptideFromMsmsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showPeptideFromMsmsButton.Image = ((System.Drawing.Image)(resources.GetObject("showPeptideFromMsmsButton.Image")));
			this.showPeptideFromMsmsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showPeptideFromMsmsButton.Name = "showPeptideFromMsmsButton";
			this.showPeptideFromMsmsButton.Size = new System.Drawing.Size(23, 22);
			this.showPeptideFromMsmsButton.Text = "Show in peptide table";
			this.showPeptideFromMsmsButton.Click += new System.EventHandler(this.ShowPeptideFromMsmsButtonClick);
			// 
			// showModpepFromMsmsButton
			// 
			this.showModpepFromMsmsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showModpepFromMsmsButton.Image = ((System.Drawing.Image)(resources.GetObject("showModpepFromMsmsButton.Image")));
			this.showModpepFromMsmsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showModpepFromMsmsButton.Name = "showModpepFromMsmsButton";
			this.showModpepFromMsmsButton.Size = new System.Drawing.Size(23, 22);
			this.showModpepFromMsmsButton.Text = "Show in modification-specific peptide table";
			this.showModpepFromMsmsButton.Click += new System.EventHandler(this.ShowModpepFromMsmsButtonClick);
			// 
			// showEvidenceFromMsmsButton
			// 
			this.showEvidenceFromMsmsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showEvidenceFromMsmsButton.Image = ((System.Drawing.Image)(resources.GetObject("showEvidenceFromMsmsButton.Image")));
			this.showEvidenceFromMsmsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showEvidenceFromMsmsButton.Name = "showEvidenceFromMsmsButton";
			this.showEvidenceFromMsmsButton.Size = new System.Drawing.Size(23, 22);
			this.showEvidenceFromMsmsButton.Text = "Show in evidence table";
			this.showEvidenceFromMsmsButton.Click += new System.EventHandler(this.ShowEvidenceFromMsmsButtonClick);
			// 
			// aifMsmsTabPage
			// 
			this.aifMsmsTabPage.Controls.Add(this.aifMsmsGridView);
			this.aifMsmsTabPage.Controls.Add(this.toolStrip8);
			this.aifMsmsTabPage.Location = new System.Drawing.Point(4, 22);
			this.aifMsmsTabPage.Margin = new System.Windows.Forms.Padding(0);
			this.aifMsmsTabPage.Name = "aifMsmsTabPage";
			this.aifMsmsTabPage.Size = new System.Drawing.Size(778, 407);
			this.aifMsmsTabPage.TabIndex = 5;
			this.aifMsmsTabPage.Text = "AIF MS/MS";
			this.aifMsmsTabPage.UseVisualStyleBackColor = true;
			// 
			// aifMsmsGridView
			// 
			this.aifMsmsGridView.ColumnHeaderHeight = 47;
			this.aifMsmsGridView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.aifMsmsGridView.HasFilter = false;
			this.aifMsmsGridView.HasHelp = true;
			this.aifMsmsGridView.HasRemoveRowsMenuItems = true;
			this.aifMsmsGridView.HasStatisticsMenuItem = true;
			this.aifMsmsGridView.Location = new System.Drawing.Point(0, 25);
			this.aifMsmsGridView.Margin = new System.Windows.Forms.Padding(0);
			this.aifMsmsGridView.MultiSelect = true;
			this.aifMsmsGridView.Name = "aifMsmsGridView";
			this.aifMsmsGridView.RowHeaderWidth = 70;
			this.aifMsmsGridView.Size = new System.Drawing.Size(778, 382);
			this.aifMsmsGridView.Sortable = true;
			this.aifMsmsGridView.TabIndex = 0;
			this.aifMsmsGridView.TableModel = null;
			this.aifMsmsGridView.VisibleX = 0;
			this.aifMsmsGridView.VisibleY = 0;
			// 
			// toolStrip8
			// 
			this.toolStrip8.Location = new System.Drawing.Point(0, 0);
			this.toolStrip8.Name = "toolStrip8";
			this.toolStrip8.Size = new System.Drawing.Size(778, 25);
			this.toolStrip8.TabIndex = 1;
			this.toolStrip8.Text = "toolStrip8";
			// 
			// featuresTab
			// 
			this.featuresTab.Controls.Add(this.tabControl2);
			this.featuresTab.Location = new System.Drawing.Point(4, 22);
			this.featuresTab.Name = "featuresTab";
			this.featuresTab.Size = new System.Drawing.Size(786, 433);
			this.featuresTab.TabIndex = 13;
			this.featuresTab.Text = "Features";
			this.featuresTab.UseVisualStyleBackColor = true;
			// 
			// tabControl2
			// 
			this.tabControl2.Controls.Add(this.tabPage4);
			this.tabControl2.Controls.Add(this.tabPage3);
			this.tabControl2.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabControl2.Location = new System.Drawing.Point(0, 0);
			this.tabControl2.Name = "tabControl2";
			this.tabControl2.SelectedIndex = 0;
			this.tabControl2.Size = new System.Drawing.Size(786, 433);
			this.tabControl2.TabIndex = 0;
			// 
			// tabPage4
			// 
			this.tabPage4.Controls.Add(this.allFeaturesTableView);
			this.tabPage4.Controls.Add(this.toolStrip9);
			this.tabPage4.Location = new System.Drawing.Point(4, 22);
			this.tabPage4.Name = "tabPage4";
			this.tabPage4.Size = new System.Drawing.Size(778, 407);
			this.tabPage4.TabIndex = 1;
			this.tabPage4.Text = "All features";
			this.tabPage4.UseVisualStyleBackColor = true;
			// 
			// allFeaturesTableView
			// 
			this.allFeaturesTableView.ColumnHeaderHeight = 47;
			this.allFeaturesTableView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.allFeaturesTableView.HasFilter = false;
			this.allFeaturesTableView.HasHelp = true;
			this.allFeaturesTableView.HasRemoveRowsMenuItems = true;
			this.allFeaturesTableView.HasStatisticsMenuItem = true;
			this.allFeaturesTableView.Location = new System.Drawing.Point(0, 25);
			this.allFeaturesTableView.Margin = new System.Windows.Forms.Padding(0);
			this.allFeaturesTableView.MultiSelect = true;
			this.allFeaturesTableView.Name = "allFeaturesTableView";
			this.allFeaturesTableView.RowHeaderWidth = 70;
			this.allFeaturesTableView.Size = new System.Drawing.Size(778, 382);
			this.allFeaturesTableView.Sortable = true;
			this.allFeaturesTableView.TabIndex = 3;
			this.allFeaturesTableView.TableModel = null;
			this.allFeaturesTableView.VisibleX = 0;
			this.allFeaturesTableView.VisibleY = 0;
			// 
			// toolStrip9
			// 
			this.toolStrip9.Location = new System.Drawing.Point(0, 0);
			this.toolStrip9.Name = "toolStrip9";
			this.toolStrip9.Size = new System.Drawing.Size(778, 25);
			this.toolStrip9.TabIndex = 4;
			this.toolStrip9.Text = "toolStrip9";
			// 
			// metadataTab
			// 
			this.metadataTab.Controls.Add(this.tableControlMetadata);
			this.metadataTab.Location = new System.Drawing.Point(4, 22);
			this.metadataTab.Margin = new System.Windows.Forms.Padding(0);
			this.metadataTab.Name = "metadataTab";
			this.metadataTab.Size = new System.Drawing.Size(786, 433);
			this.metadataTab.TabIndex = 14;
			this.metadataTab.Text = "Metadata";
			this.metadataTab.UseVisualStyleBackColor = true;
			// 
			// tableControlMetadata
			// 
			this.tableControlMetadata.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tableControlMetadata.Location = new System.Drawing.Point(0, 0);
			this.tableControlMetadata.Margin = new System.Windows.Forms.Padding(0);
			this.tableControlMetadata.Name = "tableControlMetadata";
			this.tableControlMetadata.Size = new System.Drawing.Size(786, 433);
			this.tableControlMetadata.TabIndex = 0;
			// 
			// tabPage3
			// 
			this.tabPage3.Controls.Add(this.matchedFeaturesTableView);
			this.tabPage3.Controls.Add(this.toolStrip10);
			this.tabPage3.Location = new System.Drawing.Point(4, 22);
			this.tabPage3.Name = "tabPage3";
			this.tabPage3.Padding = new System.Windows.Forms.Padding(3);
			this.tabPage3.Size = new System.Drawing.Size(778, 407);
			this.tabPage3.TabIndex = 2;
			this.tabPage3.Text = "Matched features";
			this.tabPage3.UseVisualStyleBackColor = true;
			// 
			// matchedFeaturesTableView
			// 
			this.matchedFeaturesTableView.ColumnHeaderHeight = 47;
			this.matchedFeaturesTableView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.matchedFeaturesTableView.HasFilter = false;
			this.matchedFeaturesTableView.HasHelp = true;
			this.matchedFeaturesTableView.HasRemoveRowsMenuItems = false;
			this.matchedFeaturesTableView.HasStatisticsMenuItem = false;
			this.matchedFeaturesTableView.Location = new System.Drawing.Point(3, 28);
			this.matchedFeaturesTableView.MultiSelect = true;
			this.matchedFeaturesTableView.Name = "matchedFeaturesTableView";
			this.matchedFeaturesTableView.RowHeaderWidth = 70;
			this.matchedFeaturesTableView.Size = new System.Drawing.Size(772, 376);
			this.matchedFeaturesTableView.Sortable = true;
			this.matchedFeaturesTableView.TabIndex = 1;
			this.matchedFeaturesTableView.TableModel = null;
			this.matchedFeaturesTableView.VisibleX = 0;
			this.matchedFeaturesTableView.VisibleY = 0;
			// 
			// toolStrip10
			// 
			this.toolStrip10.Location = new System.Drawing.Point(3, 3);
			this.toolStrip10.Name = "toolStrip10";
			this.toolStrip10.Size = new System.Drawing.Size(772, 25);
			this.toolStrip10.TabIndex = 0;
			this.toolStrip10.Text = "toolStrip10";
			// 
			// TableControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.resultTabControl);
			this.Name = "TableControl";
			this.Size = new System.Drawing.Size(794, 459);
			this.resultTabControl.ResumeLayout(false);
			this.scansTab.ResumeLayout(false);
			this.tabControl1.ResumeLayout(false);
			this.tabPage1.ResumeLayout(false);
			this.tabPage1.PerformLayout();
			this.toolStrip1.ResumeLayout(false);
			this.toolStrip1.PerformLayout();
			this.tabPage2.ResumeLayout(false);
			this.tabPage2.PerformLayout();
			this.toolStrip3.ResumeLayout(false);
			this.toolStrip3.PerformLayout();
			this.identificationsTab.ResumeLayout(false);
			this.identificationsTabControl.ResumeLayout(false);
			this.proteinGroupsTabPage.ResumeLayout(false);
			this.proteinGroupsTabPage.PerformLayout();
			this.toolStrip2.ResumeLayout(false);
			this.toolStrip2.PerformLayout();
			this.peptideSequencesTabPage.ResumeLayout(false);
			this.peptideSequencesTabPage.PerformLayout();
			this.toolStrip4.ResumeLayout(false);
			this.toolStrip4.PerformLayout();
			this.peptideModTabPage.ResumeLayout(false);
			this.peptideModTabPage.PerformLayout();
			this.toolStrip5.ResumeLayout(false);
			this.toolStrip5.PerformLayout();
			this.evidenceTabPage.ResumeLayout(false);
			this.evidenceTabPage.PerformLayout();
			this.toolStrip6.ResumeLayout(false);
			this.toolStrip6.PerformLayout();
			this.msmsTabPage.ResumeLayout(false);
			this.msmsTabPage.PerformLayout();
			this.toolStrip7.ResumeLayout(false);
			this.toolStrip7.PerformLayout();
			this.aifMsmsTabPage.ResumeLayout(false);
			this.aifMsmsTabPage.PerformLayout();
			this.featuresTab.ResumeLayout(false);
			this.tabControl2.ResumeLayout(false);
			this.tabPage4.ResumeLayout(false);
			this.tabPage4.PerformLayout();
			this.metadataTab.ResumeLayout(false);
			this.tabPage3.ResumeLayout(false);
			this.tabPage3.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion
	}
}

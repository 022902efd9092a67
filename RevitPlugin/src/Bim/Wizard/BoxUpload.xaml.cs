/*
 * Builds a wizard page that turns the publishing selection into a table of upload files, one row
 * per new or updated drawing and one for the model. Each row holds a name, a folder, a status and
 * property values; the page checks the table and hands it back through PublishingOptions. The
 * page's Activate runs on the UI thread and queues ViewModel.Activate on the thread pool. That
 * method reads Revit data through the dispatcher, fetches upload data from BoxService, raises
 * GotColumns so the grid's property columns are rebuilt, fills List and then enables Next. Header
 * combo boxes built by ColumnCreatorHelper share ViewModel.ComboBoxSelectedIndex and drive
 * ComboBox_SelectionChanged, which fills a whole column from a name format, a Revit parameter, the
 * values already on the service, or free input. Commit checks the rows locally and through the
 * service, then stores the files and header selections and raises CommitComplete.
 */
using Autodesk.Revit.DB;
using RevitPlugin.BuildingExplorer;
using RevitPlugin.Box;
using RevitPlugin.Components;
using RevitPlugin.Forms;
using RevitPlugin.Forms.Converters;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;
using Binding = System.Windows.Data.Binding;
using Grid = System.Windows.Controls.Grid;

namespace RevitPlugin.Bim.Wizard
{
	public partial class BoxUpload : UserControl, IPage
	{

		/// <summary>
		/// Raised at the very end of Commit once every check has passed. Commit does nothing at all
		/// while no handler is attached.
		/// </summary>
		public event VoidEventHandler CommitComplete;
		/// <summary>
		/// Relays the view model's ReadyChanged, which fires whenever NextEnabled flips, so the
		/// host can read NextEnabled again.
		/// </summary>
		public event EventHandler ReadyChanged;

		/// <summary>
		/// Columns this page appended to dataGrid1, kept so ClearColumns can remove exactly these
		/// before a reload. It is null when none have been created.
		/// </summary>
		private List<DataGridColumn> CustomColumns = null;

		/// <summary>
		/// Becomes true once DataGrid1_TargetUpdated has seen rows. Before that,
		/// ComboBox_SelectionChanged applies header choices without asking and queues enum
		/// mismatches into ErrorMessageOnLoad instead of prompting.
		/// </summary>
		private bool ItemsLoaded = false;
		/// <summary>
		/// Set just before the handler puts a header combo back to its previous item. The
		/// SelectionChanged this causes is then consumed instead of re-applying that item.
		/// </summary>
		private bool RestoreOldData = false;

		/// <summary>
		/// The file-name header combo, captured by ComboBox_Loaded. It is static so
		/// ViewModel.Activate can reselect its item from inside its dispatcher call.
		/// </summary>
		public static ComboBox FilenameComboBox;
		/// <summary>
		/// Item text to reselect in the file-name combo after loading, taken by Activate from the
		/// saved 'Filename' selection.
		/// </summary>
		public static string FilenameComboBoxSelection;

		public PublishingOptions Options
		{
			get
			{
				return Context.Options;
			}
			set
			{
				Context.Options = value;
			}
		}

		public string Title { get { return "Box Upload"; } }

		public bool NextEnabled { get { return Context.NextEnabled; } }
		/// <summary>
		/// Shows the page only when service settings exist with HasBoxPage set, and at least one
		/// view or sheet is not being deleted or a 3D export is requested. With no sheets, no views
		/// and Export3D false, both Any checks are false and the page is skipped.
		/// </summary>
		public bool SkipPage
		{
			get
			{
				if ((Context.Options.BoxSettings != null) && Context.Options.BoxSettings.HasBoxPage)
				{
					var views = Context.Options.Views;
					var sheets = Context.Options.Sheets;
					var export3D = Context.Options.Export3D;
					if (!views.Any(v => v.Operation != (PublishingOptions.SheetSelectionObject.UpdateOperation.Delete)) && !sheets.Any(s => s.Operation != (PublishingOptions.SheetSelectionObject.UpdateOperation.Delete)) && !export3D)
					{
						return true;
					}
					else {
						return false;
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Rows currently selected in dataGrid1. DataGrid1_OnSelectionChanged keeps this list, and
		/// Path_Button_Click uses it to move rows to another folder.
		/// </summary>
		public List<ViewModel.ListElement> SelectedElements = new List<ViewModel.ListElement>();

		#region Views
		/// <summary>
		/// Data context of the page. It holds the options, the rows, the header-combo item lists
		/// and the data fetched from the service, and it raises ReadyChanged and GotColumns, which
		/// the page forwards or acts on.
		/// </summary>
		public class ViewModel : INotifyPropertyChanged
		{
			/// <summary>
			/// Captures the SynchronizationContext that is current when the view model is built.
			/// NextEnabled posts ReadyChanged through it instead of raising the event inline.
			/// </summary>
			AsyncOperation _asyncOperation = AsyncOperationManager.CreateOperation(null);

			private bool _NextEnabled = false;
 
			/// <summary>
			/// Set by the page's Activate before the worker starts. Its file name, without '.rvt',
			/// starts the model row's title.
			/// </summary>
			public string RevitFilePathName;

			/// <summary>
			/// Holds the document's plans, elevations, sections and sheets, loaded in Activate. The
			/// name-format and parameter branches of ComboBox_SelectionChanged search it by
			/// UniqueId.
			/// </summary>
			public IEnumerable<Autodesk.Revit.DB.View> AllViews = new List<Autodesk.Revit.DB.View>();
			/// <summary>
			/// Maps each selected sheet or view's DrawingUniqueID to its FragmentExternalID. Rows
			/// keep the drawing ID in ExternalID, and the mapped value is compared with
			/// View.UniqueId to find the Revit view behind a row.
			/// </summary>
			public Dictionary<string, string> DUIDtoFEID = new Dictionary<string, string>();

			/// <summary>
			/// One upload row, either a drawing or the model. Most setters raise PropertyChanged
			/// only on a real change, so bound cells refresh when a header combo rewrites a whole
			/// column.
			/// </summary>
			public class ListElement : INotifyPropertyChanged
			{
				public event PropertyChangedEventHandler PropertyChanged;
				private void OnPropertyChanged(string propertyName)
				{
					PropertyChangedEventHandler temp = PropertyChanged;
					if (temp != null)
					{
						temp(this, new PropertyChangedEventArgs(propertyName));
					}
				}

				public string _Name { get; set; }
				public string FileName
				{
					get { return _Name; }
					set
					{
						if (_Name != value)
						{
							_Name = value;
							OnPropertyChanged("FileName");
						}
					}
				}

				public string _RevitName { get; set; }
				public string Title
				{
					get { return _RevitName; }
					set
					{
						if (_RevitName != value)
						{
							_RevitName = value;
							OnPropertyChanged("RevitName");
						}
					}
				}

				public string _BoxFileName { get; set; }
				public string BoxFileName
				{
					get { return _BoxFileName; }
					set
					{
						if (_BoxFileName != value)
						{
							_BoxFileName = value;
							OnPropertyChanged("BoxFileName");
						}
					}
				}

				/// <summary>
				/// Property values in the same order as ViewModel.Properties. Column bindings reach
				/// them by position, as in Properties[2].DisplayValue, so this order must not
				/// change after the columns are built.
				/// </summary>
				private RevitPlugin.Components.ObservableItemCollection<ViewPropertyValue> _Properties = null;

				/// <summary>
				/// For drawing rows this is the DrawingUniqueID. It is the key into DUIDtoFEID, and
				/// Activate uses it to look up the drawing's display name.
				/// </summary>
				public string ExternalID;
				public string _Version { get; set; }
				public string Version
				{
					get { return _Version; }
					set
					{
						if (_Version != value)
						{
							_Version = value;
							OnPropertyChanged("Version");
						}
					}
				}
				public string _Path { get; set; }
				public string Path
				{
					get { return _Path; }
					set
					{
						if (_Path != value)
						{
							_Path = value;
							OnPropertyChanged("Path");
						}
					}
				}
				/// <summary>
				/// Target folder on the service. PreValidation rejects any row where it is still
				/// null, and only rows without a MasterID can change it through the path button.
				/// </summary>
				public int? FolderID;
				/// <summary>
				/// Set for files the service already knows. A null value makes NewToBox true.
				/// </summary>
				public int? MasterID;
				public bool ModelFile;
				private string _AssetType { get; set; }
				public string AssetType
				{
					get { return _AssetType; }
					set
					{
						if (_AssetType != value)
						{
							_AssetType = value;
							OnPropertyChanged("AssetType");
						}
					}
				}

				/// <summary>
				/// Backs ShowStatusColumn, which the status cell binds its visibility to, and is
				/// sent with the packed file.
				/// </summary>
				public bool StatusCodeRequired;

				private ObservableItemCollection<ViewKeyValueIntString> _SelectableStatuses = null;
				
				/// <summary>
				/// Key of the chosen status. The status combo writes it through SelectedValue,
				/// using each item's Key.
				/// </summary>
				private int? _SelectedStatus { get; set; }
				public int? SelectedStatus
				{
					get { return _SelectedStatus; }
					set
					{
						if (_SelectedStatus != value)
						{
							_SelectedStatus = value;
							OnPropertyChanged("SelectedStatus");
						}
					}
				}

				public bool NewToBox
				{
					get
					{
						return !MasterID.HasValue;
					}
				}

				public bool ShowStatusColumn
				{
					get { return StatusCodeRequired; }
					set
					{
						if (StatusCodeRequired != value)
						{
							StatusCodeRequired = value;
							OnPropertyChanged("ShowStatusColumn");
						}
					}
				}

				public bool _IsReadOnly { get; set; }
				public bool IsReadOnly
				{
					get { return _IsReadOnly; }
					set
					{
						if (_IsReadOnly != value)
						{
							_IsReadOnly = value;
							OnPropertyChanged("IsReadOnly");
						}
					}
				}

				/// <summary>
				/// Builds a fresh BoxCADFile on every read and packs each property. A snapshot
				/// taken in Commit therefore reflects the row's values at that moment. Title,
				/// BoxFileName, Version and AssetType are not part of the packed file.
				/// </summary>
				public BoxCADFile File
				{
					get
					{
						return new BoxCADFile
						{
							ExternalID = ExternalID,
							Name = FileName,
							MasterID = MasterID,
							FolderID = FolderID,
							ModelFile = ModelFile,
							Properties = Properties.Select(p => p.Pack()).ToList(),
							SelectedStatusID = SelectedStatus,
							StatusCodeRequired = StatusCodeRequired,
							Path = Path
						};
					}
				}
				public ObservableItemCollection<ViewPropertyValue> Properties
				{
					get { return _Properties; }
					set
					{
						_Properties = value;
						OnPropertyChanged("Properties");
					}
				}

				public ObservableItemCollection<ViewKeyValueIntString> SelectableStatuses
				{
					get { return _SelectableStatuses; }
					set
					{
						_SelectableStatuses = value;
						OnPropertyChanged("SelectableStatuses");
					}
				}
			}
			/// <summary>
			/// Editable value of one service property for one row. DisplayValue and Date hold what
			/// will be sent, while BoxDisplayValue and BoxDate keep the value the service reported,
			/// which '&lt;Revert...&gt;' copies back.
			/// </summary>
			public class ViewPropertyValue : INotifyPropertyChanged
			{
				public event PropertyChangedEventHandler PropertyChanged;
				public void OnPropertyChanged(string propertyName)
				{
					PropertyChangedEventHandler temp = PropertyChanged;
					if (temp != null)
					{
						temp(this, new PropertyChangedEventArgs(propertyName));
					}
				}

				/// <summary>
				/// Definition this value belongs to. Pack reads its type and master ID, and the
				/// commit check and prompts read its name.
				/// </summary>
				public BoxCADProperty BaseProperty;
				public bool _Drawing { get; set; }
				/// <summary>
				/// True for drawing rows and false for the model row. Cells of a column meant for
				/// only one of the two bind their visibility to it.
				/// </summary>
				public bool Drawing
				{
					get { return _Drawing; }
					set
					{
						if (_Drawing != value)
						{
							_Drawing = value;
							OnPropertyChanged("Drawing");
						}
					}
				}
				public string _DisplayValue { get; set; }
				public string DisplayValue
				{
					get { return _DisplayValue; }
					set
					{
						if (_DisplayValue != value)
						{
							_DisplayValue = value;
							OnPropertyChanged("DisplayValue");
						}
					}
				}
				public DateTime? _Date { get; set; }
				public DateTime? Date
				{
					get { return _Date; }
					set
					{
						if (_Date != value)
						{
							_Date = value;
							OnPropertyChanged("Date");
						}
					}
				}
				public string _BoxDisplayValue { get; set; }
				public string BoxDisplayValue
				{
					get { return _BoxDisplayValue; }
					set
					{
						if (_BoxDisplayValue != value)
						{
							_BoxDisplayValue = value;
							OnPropertyChanged("BoxDisplayValue");
						}
					}
				}
				public DateTime? _BoxDate { get; set; }
				public DateTime? BoxDate
				{
					get { return _BoxDate; }
					set
					{
						if (_BoxDate != value)
						{
							_BoxDate = value;
							OnPropertyChanged("BoxDate");
						}
					}
				}
				/// <summary>
				/// Allowed values for an enum property. A value from a Revit parameter is only
				/// accepted if it is listed here, and Commit requires a value whenever this list is
				/// not empty.
				/// </summary>
				public List<String> _DropdownValues { get; set; }
				public List<String> DropdownValues
				{
					get { return _DropdownValues; }
					set
					{
						if (_DropdownValues != value)
						{
							_DropdownValues = value;
							OnPropertyChanged("DropdownValues");
						}
					}
				}

				public bool _IsReadOnly { get; set; }
				public bool IsReadOnly
				{
					get { return _IsReadOnly; }
					set
					{
						if (_IsReadOnly != value)
						{
							_IsReadOnly = value;
							OnPropertyChanged("IsReadOnly");
						}
					}
				}

				/// <summary>
				/// Seeds the editable copy and the service copy from the same reported values. A
				/// freshly loaded row therefore starts unchanged, and reverting it changes nothing.
				/// </summary>
				public static ViewModel.ViewPropertyValue From(BoxCADProperty property, bool drawing)
				{
					return new ViewPropertyValue
					{
						DisplayValue = property.DummyString,
						Date = property.DummyDateTime,
						DropdownValues = property.DropdownValues,
						BaseProperty = property,
						Drawing = drawing,
						BoxDisplayValue = property.DummyString,
						BoxDate = property.DummyDateTime,
					};
				}
				/// <summary>
				/// Converts the edited value to its wire form. Text, note and enum send
				/// DisplayValue, while dates send Date as a tick count: midnight on 1 January 2000
				/// becomes '630822816000000000', and a null Date sends null.
				/// </summary>
				public BoxCADProperty Pack()
				{
					String str;

					switch (BaseProperty.PropertyType)
					{
						case PropertyTypeEnum.Text:
						case PropertyTypeEnum.Note:
							str = DisplayValue;
							break;
						case PropertyTypeEnum.Date:
						case PropertyTypeEnum.DateTime:
							str = Date?.Ticks.ToString();
							break;
						case PropertyTypeEnum.Enum:
							str = DisplayValue;
							break;
						// Reached for any property type without an editor here. The exception
						// propagates out of File and out of Commit, which builds its file list
						// before its try block.
						default:
							throw new NotImplementedException();
					}

					return new BoxCADProperty
					{
						PropertyDefinitionMasterID = BaseProperty.PropertyDefinitionMasterID,
						DummyString = str
					};
				}
			}

			/// <summary>
			/// Key and display text of one selectable status. The status column shows Value and
			/// stores Key in SelectedStatus.
			/// </summary>
			public class ViewKeyValueIntString : INotifyPropertyChanged
			{
				public event PropertyChangedEventHandler PropertyChanged;
				public void OnPropertyChanged(string propertyName)
				{
					PropertyChangedEventHandler temp = PropertyChanged;
					if (temp != null)
					{
						temp(this, new PropertyChangedEventArgs(propertyName));
					}
				}

				public int Key { get; set; }
				public string Value { get; set; }
			}

			public event PropertyChangedEventHandler PropertyChanged;
			public event EventHandler ReadyChanged;
			public event EventHandler GotColumns;

			private void OnPropertyChanged(string propertyName)
			{
				PropertyChangedEventHandler temp = PropertyChanged;
				if (temp != null)
				{
					temp(this, new PropertyChangedEventArgs(propertyName));
				}
			}
			/// <summary>
			/// Assigning the current value does nothing. On a change it raises PropertyChanged at
			/// once and posts ReadyChanged through the captured context. Activate keeps it false
			/// while loading, which also makes ComboBox_SelectionChanged ignore header changes.
			/// </summary>
			public bool NextEnabled
			{
				get { return _NextEnabled; } 
				set
				{
					if (_NextEnabled == value)
					{
						return;
					}
					_NextEnabled = value;
					OnPropertyChanged("NextEnabled");

					_asyncOperation.Post(delegate (object state) 
					{ 
						if (ReadyChanged != null)
						{						
							ReadyChanged(null, null);
						}
					}, null);
				}
			}

			private int _ComboBoxSelectedIndex = -1;
			/// <summary>
			/// Index last picked in a header combo. Property-column combos write it through a
			/// one-way-to-source binding, so all of them share this one value, and
			/// ComboBox_SelectionChanged reads it as the choice to apply.
			/// </summary>
			public int ComboBoxSelectedIndex
			{
				get
				{
					return _ComboBoxSelectedIndex;
				}
				set
				{
					_ComboBoxSelectedIndex = value;
					OnPropertyChanged("ComboBoxSelectedIndex");
				}
			}

			private List<string> _ComboBoxItems = new List<string>();
			/// <summary>
			/// Items of the file-name combo: '[User Input]' at 0, '&lt;Revert...&gt;' at 1, four
			/// name formats at 2 to 5, then the sorted parameter names from index 6.
			/// </summary>
			public List<string> ComboBoxItems
			{
				get
				{
					return _ComboBoxItems;
				}
				set
				{
					_ComboBoxItems = value;
					OnPropertyChanged("ComboBoxItems");
				}

			}

			private List<string> _ComboBoxItems2 = new List<string>();
			/// <summary>
			/// Items of the property-column combos: the same list without the four name formats.
			/// Index i from 2 upward here names the same parameter as index i + 4 in ComboBoxItems.
			/// </summary>
			public List<string> ComboBoxItems2
			{
				get
				{
					return _ComboBoxItems2;
				}
				set
				{
					_ComboBoxItems2 = value;
					OnPropertyChanged("ComboBoxItems2");
				}

			}

			public PublishingOptions Options { get; set; }
			private ObservableItemCollection<ListElement> _List = null;
			/// <summary>
			/// Rows shown in the grid. Activate replaces the whole collection instead of editing
			/// it.
			/// </summary>
			public ObservableItemCollection<ListElement> List
			{
				get { return _List; }
				set
				{
					_List = value;
					OnPropertyChanged("List");
				}
			}

			private List<ViewPackageElement> _SelectablePackages = null;
			public List<ViewPackageElement> SelectablePackages
			{
				get { return _SelectablePackages; }
				set
				{
					_SelectablePackages = value;
					OnPropertyChanged("SelectablePackages");
				}
			}

			private ViewPackageElement _SelectedPackage;
			public ViewPackageElement SelectedPackage
			{
				get { return _SelectedPackage; }
				set
				{
					_SelectedPackage = value;
					OnPropertyChanged("SelectedPackage");
					OnPropertyChanged("HasPackageSelected");
				}
			}

			public bool HasPackageSelected
			{
				get { return SelectedPackage != null; }
			}

			/// <summary>
			/// When true, PreValidation refuses to go on until a package is selected.
			/// </summary>
			public bool PackagesRequired { get; set; }

			/// <summary>
			/// Read by CreateColumnsInternal when GotColumns fires. They are plain fields, so
			/// changing them later does not affect columns already built.
			/// </summary>
			public bool ShowVersionsColumn = false;
			public bool ShowStatusColumn = false;

			public class ViewPackageElement
			{
				public int? PackageID;
				public string PackageName { get; set; }
			}

			public ViewModel()
			{
			}

			/// <summary>
			/// Folder tree from the upload data, handed to the folder dialog by Path_Button_Click.
			/// </summary>
			public List<BoxCADFolder> Folders;
			/// <summary>
			/// Column definitions from the service. After a failed load this is null and no custom
			/// columns are built.
			/// </summary>
			public List<BoxCADColumn> Columns;
			/// <summary>
			/// Property definitions of the first file. CreateColumn maps each column to its
			/// position in this list and uses that position for every row, so all files must list
			/// their properties in this order.
			/// </summary>
			public List<BoxCADProperty> Properties;

			private bool _ShowUploadLogTextBox;
			/// <summary>
			/// The setter raises the change for ShowUploadLogTextBoxVisibility, the Visibility
			/// value derived from this flag, not for the flag itself.
			/// </summary>
			public bool ShowUploadLogTextBox
			{
				get { return _ShowUploadLogTextBox; }
				set
				{
					_ShowUploadLogTextBox = value;
					OnPropertyChanged("ShowUploadLogTextBoxVisibility");
				}
			}

			public Visibility ShowUploadLogTextBoxVisibility
			{
				get
				{
					if (!_ShowUploadLogTextBox) return Visibility.Collapsed;
					return Visibility.Visible;
				}
			}

			/// <summary>
			/// Passed on as BoxUploadLogMessage at commit. Each successful load resets it to null.
			/// </summary>
			private string _LogMessage = "";
			public string LogMessage
			{
				get { return _LogMessage; }
				set
				{
					if (_LogMessage != value)
					{
						_LogMessage = value;
						OnPropertyChanged("LogMessage");
					}
				}
			}

			private bool _ShowPackages;
			/// <summary>
			/// Like ShowUploadLogTextBox, the setter announces the derived
			/// ShowPackagesBoxVisibility.
			/// </summary>
			public bool ShowPackages
			{
				get { return _ShowPackages; }
				set
				{
					_ShowPackages = value;
					OnPropertyChanged("ShowPackagesBoxVisibility");
				}
			}

			public Visibility ShowPackagesBoxVisibility
			{
				get
				{
					if (!_ShowPackages) return Visibility.Collapsed;
					return Visibility.Visible;
				}
			}

			/// <summary>
			/// Created anew on each Activate from the options' auth, project ID and endpoint.
			/// Commit reuses it for ValidateFiles.
			/// </summary>
			public BoxService BoxService;

			/// <summary>
			/// Runs on a thread-pool thread, with the page's dispatcher passed in as state.
			/// Document reads run through dispatcher.Invoke, the service call runs on the worker,
			/// and at the end the file-name combo is reselected on the dispatcher's thread.
			/// Failures of the upload-data request are caught and shown, and Next then stays
			/// disabled.
			/// </summary>
			public void Activate(object odispatcher)
			{
				// Disabling Next first blocks the wizard and makes ComboBox_SelectionChanged
				// ignore header changes while the rows are rebuilt.
				NextEnabled = false;

				var dispatcher = (Dispatcher)odispatcher;
				BoxService = new BuildingExplorer.BoxService(Options.Auth, Options.BoxSettings.ProjectID, Options.BoxEndpoint);

				// Reads of the Revit document run on the dispatcher's thread, not on this worker
				// thread.
				dispatcher.Invoke(delegate
				{
					AllViews = GetAllViews(Options.Document);

					List<string> ComboBoxItems = new List<string>();

					// Collects the project-information parameter names, then adds the view
					// parameter names. Distinct and Sort leave each name once, in alphabetical
					// order.
					ParameterMapIterator iter = (Options.Document.ProjectInformation).ParametersMap.ForwardIterator();
					while (iter.MoveNext())
					{
						ComboBoxItems.Add(iter.Key);
					}
					ComboBoxItems = ComboBoxItems.Concat(DocumentHelper.GetViewParameters(AllViews, false, false, true)).Distinct().ToList();
					ComboBoxItems.Sort();
					// The fixed entries come first so their indexes never move. Indexes 2 to 5
					// match GetCalbedexName's formats 0 to 3 once 2 is subtracted.
					List<string> fileNameItems = new List<string>()
					{
						"[User Input]",
						"<Revert...>",
						"[Name]",
						"[Number]",
						"[Number - Name]",
						"[Name - Number]",
					};
					fileNameItems.AddRange(ComboBoxItems);
					this.ComboBoxItems = fileNameItems;

					List<string> propertyItems = new List<string>()
					{
						"[User Input]",
						"<Revert...>",
					};
					propertyItems.AddRange(ComboBoxItems);
					this.ComboBoxItems2 = propertyItems;
				});

				var elements = new List<ListElement>();

				var drawingNames = new List<KeyValueStringString>();
				// Rebuilt on each activation. DrawingUniqueIDs must be distinct across Sheets and
				// Views together, since Dictionary.Add throws on a repeated key.
				DUIDtoFEID.Clear();
				foreach (PublishingOptions.SheetSelectionObject sheet in Options.Sheets.Concat(Options.Views))
				{
					DUIDtoFEID.Add(sheet.DrawingUniqueID, sheet.FragmentExternalID);
					// Only new and updated drawings get a display name and are sent to the
					// service. Drawings being deleted are still mapped in DUIDtoFEID.
					if (sheet.Operation == PublishingOptions.SheetSelectionObject.UpdateOperation.New ||
						sheet.Operation == PublishingOptions.SheetSelectionObject.UpdateOperation.Update)
					{						
						drawingNames.Add(new KeyValueStringString
						{
							Key = sheet.DrawingUniqueID,
							Value = SheetConfiguration.GetCalbedexName(sheet.Name, sheet.SheetNumber, Options.NameFormatIndex)
						});
					}
				}

				var drawingNameByID = drawingNames.ToDictionary(x => x.Key, x => x.Value);

				// Builds the model row's title. For 'Tower.rvt' with View3DName 'Export
				// <default>', the greedy pattern removes everything from the first '<' to the last
				// '>', giving 'Tower_Export'. With no 3D view name the title becomes
				// 'Tower_{no3D}'.
				var modelTitle = Path.GetFileName(RevitFilePathName).Replace(".rvt", "");

				if (!String.IsNullOrWhiteSpace(Options.View3DName))
				{
					var reg = @"\<.*\>";
					var view3dName = Regex.Replace(Options.View3DName, reg, "").Trim();				
					modelTitle = modelTitle + "_" + view3dName;
				}
				else
				{
					modelTitle = modelTitle + "_{no3D}";
				}

				bool ok = true;
				try
				{
					// A BuildingModelID of 0 is sent as null rather than 0.
					var buildingModelID = Options.BuildingModelID != 0 ? Options.BuildingModelID : default(int?);
					var uploadData = BoxService.GetUploadData2(drawingNames, Options.Export3D, modelTitle, buildingModelID, Options.BuildingBaseID);
					Folders = uploadData.Folders;
					Columns = uploadData.Columns;
					foreach (var f in uploadData.Files)
					{
						var drawingPath = f.Path;
						var version = f.Version;
						// Picks the status whose key matches SelectedStatusID, else the first one
						// offered, else null when none is offered. SingleOrDefault throws if two
						// offered statuses share that key, and the catch below reports it.
						var preferredStatus = f.SelectableStatusKeyValues
							.SingleOrDefault(s => s.Key == f.SelectedStatusID)
							?? f.SelectableStatusKeyValues.FirstOrDefault();
						var observableStatusKeyValues = new ObservableItemCollection<ViewKeyValueIntString>(f.SelectableStatusKeyValues.Select(s => new ViewKeyValueIntString { Key = s.Key, Value = s.Value }).ToList());

						// The model row takes its title from modelTitle. Drawing rows look up
						// theirs by ExternalID, which must be one of the new or updated
						// DrawingUniqueIDs or the indexer throws into the catch. Each property's
						// Drawing flag is the opposite of ModelFile.
						if (f.ModelFile)
						{
							elements.Add(new ListElement
							{
								Title = modelTitle,
								FileName = f.Name,
								BoxFileName = f.ExistingBoxName,
								ExternalID = f.ExternalID,
								Path = drawingPath,
								Version = version,
								FolderID = f.FolderID,
								MasterID = f.MasterID,
								ModelFile = f.ModelFile,
								Properties = new ObservableItemCollection<ViewPropertyValue>(f.Properties.Select(p => ViewPropertyValue.From(p, !f.ModelFile)).ToList()),
								AssetType = f.AssetTypeName,
								StatusCodeRequired = f.StatusCodeRequired,
								SelectedStatus = preferredStatus?.Key,
								SelectableStatuses = observableStatusKeyValues
							});
						}
						else
						{
							elements.Add(new ListElement
							{
								Title = drawingNameByID[f.ExternalID],
								FileName = f.Name,
								BoxFileName = f.ExistingBoxName,
								ExternalID = f.ExternalID,
								Path = drawingPath,
								Version = version,
								FolderID = f.FolderID,
								MasterID = f.MasterID,
								ModelFile = f.ModelFile,
								Properties = new ObservableItemCollection<ViewPropertyValue>(f.Properties.Select(p => ViewPropertyValue.From(p, !f.ModelFile)).ToList()),
								AssetType = f.AssetTypeName,
								StatusCodeRequired = f.StatusCodeRequired,
								SelectedStatus = preferredStatus?.Key,
								SelectableStatuses = observableStatusKeyValues
							});
						}
					}

					// Clears the package choice so a choice from an earlier activation cannot
					// carry over. SelectablePackages is null when the data has no package items.
					SelectedPackage = null;

					SelectablePackages = uploadData.PackageUploadItems?
						.Select(p => new ViewPackageElement { PackageID = p.PackageID, PackageName = p.PackageName })
						.ToList();
					PackagesRequired = uploadData.PackageRequired;

					LogMessage = null;

					ShowUploadLogTextBox = Options.BoxSettings.ShowUploadLogTextBox;
					ShowPackages = Options.BoxSettings.ShowPackages;
					// Because this takes the first file, an empty Files list throws here and the
					// whole load counts as failed.
					Properties = uploadData.Files.First().Properties;

					// For example, versions '', '3' and null give true, since one file has a
					// non-blank version.
					ShowVersionsColumn = uploadData.Files.Any(f => !String.IsNullOrWhiteSpace((f.Version)));
					ShowStatusColumn = uploadData.ShowStatusColumn;
				}
				catch (Exception ex)
				{
					// User-input errors are shown as they are, other failures as a general message;
					// Next stays disabled. Columns is dropped, as the property list it needs may be
					// missing or left from an earlier load.
					TxtDump.WriteLine("Could not load Box upload data " + ex.Message);
					if (ex is BoxService.InvalidUserInputException)
						MessageBox.Show(ex.Message);
					else
						MessageBox.Show("An error occurred while loading the Box upload data.");
					Columns = null;
					ok = false;
				}

				// Raised even after a failure; the custom columns are then only cleared.
				if (GotColumns != null)
				{
					// The page's handler rebuilds the grid columns through a blocking Invoke, so
					// the rows assigned to List below arrive with their property columns already
					// in place.
					GotColumns(this, null);
				}

				// If no rows were produced, List is left cleared, or null when the page's Activate
				// reset it beforehand.
				List?.Clear();
				if (elements != null && elements.Any())
				{				
					List = new ObservableItemCollection<ListElement>(elements);
				}

				// Next turns on only after the rows exist. From then on ComboBox_SelectionChanged
				// acts, including on the file-name reselection below.
				NextEnabled = ok;

				dispatcher.Invoke(delegate
				{
					if (ComboBoxItems.IndexOf(FilenameComboBoxSelection) != -1)
					{
						// Going through -1 first forces a SelectionChanged even when the saved
						// item is already at that index, so file names are worked out again for
						// the new rows. Without a saved match, index 0, '[User Input]', is chosen.
						FilenameComboBox.SelectedIndex = -1;
						FilenameComboBox.SelectedIndex = ComboBoxItems.IndexOf(FilenameComboBoxSelection);
					}
					else
					{
						FilenameComboBox.SelectedIndex = 0;
					}
				});
			}

			/// <summary>
			/// Unions views of six types fetched through DocumentHelper, and Union drops
			/// duplicates. The query is deferred, so the combined sequence is evaluated again on
			/// each enumeration of AllViews.
			/// </summary>
			public IEnumerable<Autodesk.Revit.DB.View> GetAllViews(Document document)
			{
				var allViews =
					(from d in new List<Autodesk.Revit.DB.View>()
							.Union(DocumentHelper.GetViews<Autodesk.Revit.DB.View>(document, ViewType.FloorPlan))
							.Union(DocumentHelper.GetViews<Autodesk.Revit.DB.View>(document, ViewType.EngineeringPlan))
							.Union(DocumentHelper.GetViews<Autodesk.Revit.DB.View>(document, ViewType.CeilingPlan))
							.Union(DocumentHelper.GetViews<Autodesk.Revit.DB.View>(document, ViewType.Elevation))
							.Union(DocumentHelper.GetViews<Autodesk.Revit.DB.View>(document, ViewType.Section))
							.Union(DocumentHelper.GetViews<Autodesk.Revit.DB.View>(document, ViewType.DrawingSheet))
					select d);

				return allViews;
			}
		}

		/// <summary>
		/// Typed access to the DataContext. The constructor sets it once and hooks up the view
		/// model's events.
		/// </summary>
		public ViewModel Context
		{
			get { return (ViewModel)this.DataContext; }
			set {
				this.DataContext = value;
			}
		}

		/// <summary>
		/// Header combos now in the grid, gathered by ComboBox_Loaded. Their names key both the
		/// selections saved at commit and the ones restored on load.
		/// </summary>
		private List<System.Windows.Controls.ComboBox> ActiveComboBoxes = new List<ComboBox>();
		#endregion

		/// <summary>
		/// Enum mismatches found while ItemsLoaded is false are collected here and in
		/// ErrorComboBoxes. DataGrid1_TargetUpdated then reports them in one message.
		/// </summary>
		private string ErrorMessageOnLoad = "";
		private List<ComboBox> ErrorComboBoxes = new List<ComboBox>();

		public BoxUpload()
		{
			// Subscribes before any Activate, so GotColumns and ReadyChanged from the first load
			// are not missed.
			InitializeComponent();

			Context = new ViewModel();
			Context.ReadyChanged += ContextReadyChanged;
			Context.GotColumns += CreateColumns;
		}

		private void ContextReadyChanged(object sender, EventArgs e)
		{
			if (ReadyChanged != null)
			{
				ReadyChanged(sender, e);
			}
		}

		/// <summary>
		/// Resets the page state on the UI thread, hands the load to ViewModel.Activate on the
		/// thread pool and returns at once. A file-name combo that has loaded before is put back
		/// into the list first, while the rebuilt property headers join again through
		/// ComboBox_Loaded.
		/// </summary>
		public void Activate()
		{
			Context.RevitFilePathName = BuildingExplorerExport.GetRvtBaseFileName(Context.Options.Document);
			Context.List = null;
			ItemsLoaded = false;
			ActiveComboBoxes.Clear();
			if (FilenameComboBox != null)
			{
				ActiveComboBoxes.Add(FilenameComboBox);
			}
			// Reads the saved file-name choice from UnpackedBoxSelections. Without one, the
			// earlier value of the static FilenameComboBoxSelection is kept.
			if (Options.UnpackedBoxSelections.ContainsKey("Filename"))
			{
				FilenameComboBoxSelection = Options.UnpackedBoxSelections["Filename"];
			}
			ThreadPool.QueueUserWorkItem(Context.Activate, Dispatcher);
		}


		/// <summary>
		/// Runs the checks in order: local PreValidation, then the service's ValidateFiles, then a
		/// required enum value on every row. Each stops the commit with a message at its first
		/// failure. Only after all pass are the header selections and files stored in the options
		/// and CommitComplete raised.
		/// </summary>
		public void Commit()
		{
			if (CommitComplete != null)
			{
				// File builds a new BoxCADFile per row, so later edits in the grid do not change
				// this list.
				var files = Context.List.Select(l => l.File).ToList();

				#region Prevalidation

				try
				{
					if (!PreValidation(files))
					{
						return;
					}

					// ask Box about issues (in case Box has additional custom requirements)
					List<string> issues;

					// Drawings marked for deletion are passed to ValidateFiles along with the
					// files and the chosen package ID, which is null when no package is selected.
					var deleteIDs = Context.Options.Sheets
						.Concat(Context.Options.Views)
						.Where(sso => sso.Operation == PublishingOptions.SheetSelectionObject.UpdateOperation.Delete)
						.Select(sso => sso.DrawingUniqueID)
						.ToList();

					issues = Context.BoxService.ValidateFiles(files, deleteIDs, Context.SelectedPackage?.PackageID);

					// A null or empty list means the service found no issue. Otherwise every issue
					// is shown, one per line, and nothing is stored.
					if (issues != null && issues.Any())
					{
						// blocking problem detected
						MessageBox.Show(String.Join("\n", issues));
						return;
					}
				}
				catch (Exception ex)
				{
					TxtDump.WriteLine("Could not validate Box files " + ex.Message);

					if (ex is BuildingExplorer.BoxService.InvalidUserInputException)
						MessageBox.Show(ex.Message);
					else
						MessageBox.Show("An error ocurred while validating files for Box.");
					return;
				}

				// Any property that offers dropdown values must have one chosen in every row. The
				// first gap found names the property and stops the commit.
				foreach (ViewModel.ListElement fl in Context.List)
				{
					foreach (ViewModel.ViewPropertyValue fp in fl.Properties)
					{
						if (fp.DropdownValues.Count > 0 && fp.DisplayValue == null)
						{
							MessageBox.Show("Some files are missing the '" + fp.BaseProperty.PropertyName + "' property value.");
							return;
						}
					}
				}

				#endregion

				// Rebuilds the saved selections from scratch, storing each combo's name with its
				// selected item's text, for example 'Filename' to '[Name]'. Names do not repeat,
				// because ComboBox_Loaded skips a name already listed.
				Options.PackedBoxSelections.Clear();
				foreach (ComboBox comboBox in ActiveComboBoxes)
				{
					if (comboBox.SelectedItem != null)
					{
						Options.PackedBoxSelections.Add(comboBox.Name, comboBox.SelectedItem.ToString());
					}
				}

				Context.Options.BoxFiles = files;
				Context.Options.BoxUploadLogID = null;
				Context.Options.BoxUploadLogMessage = Context.LogMessage;
				Context.Options.BoxPackageSelectedID = Context.SelectedPackage?.PackageID;
				CommitComplete();
			}
		}

		/// <summary>
		/// Local checks made before asking the service: names are non-blank, a package is chosen if
		/// required, each row has a folder, and model and drawing names end in an allowed
		/// extension. A name may not be just an extension. Returns false after showing the first
		/// failing message.
		/// </summary>
		private bool PreValidation(List<BoxCADFile> files)
		{
			if (files.Any(f => String.IsNullOrWhiteSpace(f.Name)))
			{
				MessageBox.Show("All files must have a name");
				return false;
			}

			if (Context.PackagesRequired && Context.SelectedPackage == null)
			{
				MessageBox.Show("You need to select a package.");
				return false;
			}

			if (files.Any(l => l.FolderID == null))
			{
				MessageBox.Show("All files needs to have a folder selected.");
				return false;
			}

			// Uses a case-sensitive suffix test. With allowed model extensions '.ifc' and '.rvt',
			// a model named 'Tower.RVT' fails and the message lists both. With a single allowed
			// extension the message names only that one.
			if (files.Any(f => f.ModelFile && !Context.Options.BoxSettings.AllowedModelExtension.Any(e => f.Name.EndsWith(e))))
			{
				if (Context.Options.BoxSettings.AllowedModelExtension.Count() == 1)
					MessageBox.Show("All model files must have the extension: " + Context.Options.BoxSettings.AllowedModelExtension.Single());
				else
					MessageBox.Show("All model files must use one of these extensions: " + String.Join(", ", Context.Options.BoxSettings.AllowedModelExtension));
				return false;
			}
			// The same rule applies to drawings. For example, 'A101.png' fails when only '.pdf' is
			// allowed, the extension UpdateItemProperty gives generated drawing names.
			if (files.Any(f => !f.ModelFile && !Context.Options.BoxSettings.AllowedDrawingExtension.Any(e => f.Name.EndsWith(e))))
			{
				if (Context.Options.BoxSettings.AllowedDrawingExtension.Count() == 1)
					MessageBox.Show("All drawings must have the extension: " + Context.Options.BoxSettings.AllowedDrawingExtension.Single());
				else
					MessageBox.Show("All drawings must use one of these extensions: " + String.Join(", ", Context.Options.BoxSettings.AllowedDrawingExtension));
				return false;
			}

			// Catches a name that is exactly an allowed extension, such as '.pdf' with nothing
			// before it. It gets the same message as a blank name.
			if (files.Any(f => Context.Options.BoxSettings.AllowedDrawingExtension.Contains(f.Name) 
			|| Context.Options.BoxSettings.AllowedModelExtension.Contains(f.Name)))
			{
				MessageBox.Show("All files must have a name");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Reads saved header selections from text whose XML starts at the first '&lt;'. For
		/// example, 'x &lt;S&gt;&lt;BoxSelection name="Filename"
		/// selectedValue="[Name]"/&gt;&lt;/S&gt;' maps 'Filename' to '[Name]'. The first entry for
		/// a name wins. A null string or text without '&lt;' changes nothing, and a parse error
		/// keeps the old selections, because Clear only runs after Parse succeeds.
		/// </summary>
		private void UnpackBoxSelections(string s)
		{
			if (s == null)
			{
				return;
			}
			var index = s.IndexOf("<");

			if (index >= 0)
			{
				try
				{
					s = s.Substring(index);
					var xml = XDocument.Parse(s);
					Options.UnpackedBoxSelections.Clear();
					foreach (var BoxSelection in xml.Root.Elements("BoxSelection"))
					{
						if (!Options.UnpackedBoxSelections.ContainsKey(BoxSelection.Attribute("name").Value))
							Options.UnpackedBoxSelections.Add(BoxSelection.Attribute("name").Value, BoxSelection.Attribute("selectedValue").Value);
					}
				}
				catch (Exception)
				{
					// Likely not an xml -- do nothing
				}
			}
		}

		private void DataGrid1_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// SelectionChanged also bubbles up from selectors inside cells, such as the enum and
			// status combos. Only events raised by the grid itself rebuild SelectedElements.
			if (e.OriginalSource == sender)
			{
				var items = dataGrid1.SelectedItems;
				SelectedElements.Clear();
				foreach (var item in items)
				{
					SelectedElements.Add(item as ViewModel.ListElement);
				}
			}
		}

		/// <summary>
		/// Runs on the grid's TargetUpdated whenever it has rows. It restores each header combo's
		/// saved item, reports any queued enum mismatches once, and then sets ItemsLoaded so later
		/// changes prompt right away.
		/// </summary>
		private void DataGrid1_TargetUpdated(object sender, RoutedEventArgs e)
		{
			if ((sender as DataGrid).Items.Count > 0)
			{
				foreach (var comboBox in ActiveComboBoxes)
				{
					if (Options.UnpackedBoxSelections.ContainsKey(comboBox.Name))
					{
						var index = comboBox.Items.IndexOf(Options.UnpackedBoxSelections[comboBox.Name]);
						// A saved item that is no longer in the list, such as a removed parameter,
						// falls back to index 0, '[User Input]'. A file-name combo with nothing
						// saved gets index 2, '[Name]'.
						comboBox.SelectedIndex = (index != -1) ? index : 0;
					}
					else if (comboBox.Name.Equals("Filename"))
					{
						comboBox.SelectedIndex = 2;
					}
					else
					{
						comboBox.SelectedIndex = 0;
					}
				}
				if (!String.IsNullOrEmpty(ErrorMessageOnLoad))
				{
					if (MessageBox.Show(ErrorMessageOnLoad + "\nProceed and edit the missing properties in '[User Input]'? - To use existing Box data click Cancel.", "Error getting property values from Revit.", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
					{
						foreach (ComboBox comboBox in ErrorComboBoxes)
						{
							// Index 1 is '<Revert...>'. Selecting it reloads, for these columns,
							// the values the service already holds.
							comboBox.SelectedIndex = 1;
						}
					}
				}
				// Cleared after being shown, so each load reports its mismatches only once.
				ErrorMessageOnLoad = "";
				ErrorComboBoxes.Clear();
				ItemsLoaded = true;
			}
		}

		/// <summary>
		/// Deselects every tracked header combo. The SelectionChanged this raises carries no added
		/// item, so ComboBox_SelectionChanged changes no row.
		/// </summary>
		private void ResetComboBoxes()
		{
			foreach (ComboBox comboBox in ActiveComboBoxes)
			{
				comboBox.SelectedIndex = -1;
			}
		}

		/// <summary>
		/// Loaded handler of the header combos. A combo whose name is already listed is not added
		/// again, but the file-name reference is always replaced by the latest instance.
		/// </summary>
		private void ComboBox_Loaded(object sender, RoutedEventArgs e)
		{
			var cb = sender as ComboBox;
			var searchControl = ActiveComboBoxes.FirstOrDefault(x => x.Name == cb.Name);

			if (searchControl == null)
			{
				ActiveComboBoxes.Add(cb);
			}
			if (cb.Name.Equals("Filename"))
			{
				FilenameComboBox = cb;
			}				
		}

		/// <summary>
		/// Opens the folder tree over the fetched folders as a modal dialog, then gives the chosen
		/// folder ID and its path text to the selected rows.
		/// </summary>
		private void Path_Button_Click(object sender, RoutedEventArgs e)
		{
			var folderTree = new FormBoxFolderTree(Context.Folders);
			ModalWindowHelper.Instance.ShowDialogCentered(folderTree, null, null);
			var folderPath = folderTree.GetSelectedFolderPath();
			var folderID = folderTree.SelectedFolderItem?.ID;
			// Only rows new to the service can move to another folder. When the dialog is closed
			// with nothing selected, folderID is null and the rows keep their folder.
			if (folderID == null)
				return;
			foreach (var element in SelectedElements.Where(se => se.NewToBox))
			{
				element.FolderID = folderID;
				element.Path = folderPath;
			}
		}

		/// <summary>
		/// Applies a header combo's choice to its whole column. Free input unlocks the cells,
		/// '&lt;Revert...&gt;' copies back the service's values, and the name formats and Revit
		/// parameters fill the cells read-only. Nothing happens while Next is disabled, when the
		/// selection was cleared, or while the shared index is negative.
		/// </summary>
		private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// This is where the SelectionChanged caused by putting back a previous item lands. The
			// flag is used up, and the handler stops unless the restored item is '[User Input]',
			// which still unlocks the cells.
			if (RestoreOldData)
			{
				RestoreOldData = false;
				if (Context.ComboBoxSelectedIndex != 0)
				{
					return;
				}
			}
			ComboBox comboBox = (sender as ComboBox);
			if (Context.NextEnabled && e.AddedItems.Count > 0 && Context.ComboBoxSelectedIndex >= 0)
			{
				// The Tag holds 'propertyIndex_dataType'. For example, '3_2' means Properties[3]
				// in an enum column. An index of -1 means the file name, and type 0 is text, 1 a
				// date and 2 an enum.
				string[] tag = comboBox.Tag.ToString().Split('_');
				int propertyIndex = Convert.ToInt32(tag[0]);
				int dataType = Convert.ToInt32(tag[1]);
				// Characters replaced by '-' in generated file names; for example, 'Level 1/2'
				// becomes 'Level 1-2'.
				Regex pattern = new Regex("[/\\:*?\"<>|]");
				// For enum columns the current values are saved first, so a cancelled mismatch
				// prompt can put them back row by row.
				List<string> restorePropertyList = new List<string>();
				if (dataType == 2)
				{
					foreach (ViewModel.ListElement eachListElement in Context.List)
					{
						restorePropertyList.Add(eachListElement.Properties[propertyIndex].DisplayValue);
					}
				}
				// Property combos lack the four name formats, so from index 2 up their index is
				// shifted by 4 into ComboBoxItems. Property item 2, the first parameter, becomes
				// 6, the same parameter in the file-name list. The shifted value is written back
				// to the shared index.
				if (!comboBox.Name.Equals("Filename") && Context.ComboBoxSelectedIndex > 1)
				{
					Context.ComboBoxSelectedIndex = Context.ComboBoxSelectedIndex + 4;
				}
				// Free input unlocks the column without changing any value.
				if (Context.ComboBoxSelectedIndex == 0) //Custom input
				{
					if (propertyIndex != -1)
					{
						foreach (ViewModel.ListElement eachListElement in Context.List)
						{
							eachListElement.Properties[propertyIndex].IsReadOnly = false;
						}
					}
					else
					{
						foreach (ViewModel.ListElement eachListElement in Context.List)
						{
							eachListElement.IsReadOnly = false;
						}
					}
				}
				else if (Context.ComboBoxSelectedIndex == 1) //Revert to Old Box
				{
					// Once the grid has loaded, reverting asks first. On Cancel the previous item,
					// read from RemovedItems, is reselected with RestoreOldData set so that change
					// is not applied.
					if (ItemsLoaded)
					{
						string headerString = (propertyIndex == -1) ? "File Name" : Context.Properties[propertyIndex].PropertyName;
						if (MessageBox.Show("Revert '" + headerString + "' to existing Box data?", "Revert...", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
						{
							RestoreOldData = true;
							var index = comboBox.Items.IndexOf(e.RemovedItems[0].ToString());
							comboBox.SelectedIndex = (index != -1) ? index : 0;
							return;
						}
					}
					if (propertyIndex != -1)
					{
						foreach (ViewModel.ListElement eachListElement in Context.List)
						{
							// Dates take the service date directly and stay editable. Text and
							// enum values go through UpdateItemProperty unlocked, with a missing
							// service value passed as ''. An enum value not in its dropdown list
							// leaves the cell as it was.
							if (dataType == 1)
							{
								eachListElement.Properties[propertyIndex].Date = eachListElement.Properties[propertyIndex].BoxDate;
								eachListElement.Properties[propertyIndex].IsReadOnly = false;
							}
							else
							{
								if (eachListElement.Properties[propertyIndex].BoxDisplayValue == null)
								{
									UpdateItemProperty(eachListElement, propertyIndex, dataType, "", pattern, false);
								}
								else
								{
									UpdateItemProperty(eachListElement, propertyIndex, dataType, eachListElement.Properties[propertyIndex].BoxDisplayValue, pattern, false);
								}
							}
						}
					}
					else
					{
						foreach (ViewModel.ListElement eachListElement in Context.List)
						{
							// The file name goes back to the name the service already has, or to
							// '' when no existing name was reported. IsReadOnly is left as it was.
							if (eachListElement.BoxFileName != null)
							{
								eachListElement.FileName = eachListElement.BoxFileName;
							}
							else
							{
								eachListElement.FileName = "";
							}
						}
					}
				}
				else if (Context.ComboBoxSelectedIndex <= 5)// Name, Number, Number-Name, Name-Number
				{
					foreach (ViewModel.ListElement eachListElement in Context.List)
					{
						ClearItemProperty(eachListElement, propertyIndex, dataType);
						var drawingNumber = "";
						var drawingName = "";
						// Retrieve the drawingNumber of the sheet
						if (Context.DUIDtoFEID.ContainsKey(eachListElement.ExternalID))
						{
							var view = Context.AllViews.FirstOrDefault(x => x.UniqueId == Context.DUIDtoFEID[eachListElement.ExternalID]);
							if (view is ViewSheet)
							{
								drawingNumber = (view as ViewSheet).SheetNumber;
							}
							drawingName = view.Name;
						}
						if (eachListElement.ModelFile)
						{
							drawingName = eachListElement.Title;
						}
						// The format is the index minus 2. For example, '[Number - Name]' at index
						// 4 gives format 2, so sheet 'A101' named 'Level 1' gets the drawing file
						// name 'A101 - Level 1.pdf'. An empty result leaves the cleared, read-only
						// cell.
						var parameterValue = GetCalbedexName(drawingName, drawingNumber, Context.ComboBoxSelectedIndex - 2);
						if (!String.IsNullOrEmpty(parameterValue))
						{
							UpdateItemProperty(eachListElement, propertyIndex, dataType, parameterValue, pattern, true);
						}

					}
				}
				else
				{
					// From index 6 the item is a parameter name. It is looked up on each drawing's
					// Revit view, found through DUIDtoFEID, or on the project information for the
					// model row. A missing or blank value leaves the cleared cell empty and
					// read-only.
					foreach (ViewModel.ListElement eachListElement in Context.List)
					{
						ClearItemProperty(eachListElement, propertyIndex, dataType);
						if (!eachListElement.ModelFile)
						{
							foreach (Autodesk.Revit.DB.View eachView in Context.AllViews)
							{
								//Check to ensure Element UniqueID / FragmentID
								if (Context.DUIDtoFEID.ContainsKey(eachListElement.ExternalID))
								{
									if (Context.DUIDtoFEID[eachListElement.ExternalID].Equals(eachView.UniqueId))
									{
										if (eachView.ParametersMap.Contains(Context.ComboBoxItems[Context.ComboBoxSelectedIndex]))
										{

											var parameterValue = DocumentHelper.GetParameterValue(
												eachView.ParametersMap[Context.ComboBoxItems[Context.ComboBoxSelectedIndex]],
												Context.Options.Document);
											if (parameterValue != null && parameterValue != "")
											{
												UpdateItemProperty(eachListElement, propertyIndex, dataType, parameterValue, pattern, true);
											}
											// Stops scanning views once the matching view has the
											// parameter, whether or not its value could be used.
											break;
										}
									}
								}								
							}
						}
						else
						{
							//Parameter Retrieval for Model Files
							var parameterMap = (Options.Document.ProjectInformation).ParametersMap;
							if (parameterMap.Contains(Context.ComboBoxItems[Context.ComboBoxSelectedIndex]))
							{
								// Model parameters are read with AsString, while drawing
								// parameters go through DocumentHelper.GetParameterValue.
								string parameterValue = parameterMap[Context.ComboBoxItems[Context.ComboBoxSelectedIndex]].AsString();
								if (parameterValue != null && parameterValue != "")
								{
									UpdateItemProperty(eachListElement, propertyIndex, dataType, parameterValue, pattern, true);
								}
							}
						}
					}
				}
				// For enum columns filled from a parameter, a row left null had no value matching
				// its dropdown list. After loading, the user chooses: OK switches to '[User
				// Input]' to fill the gaps by hand, and Cancel restores the saved values and the
				// previous item.
				if (dataType == 2 && Context.ComboBoxSelectedIndex > 1)
				{
					bool showError = false;
					foreach (ViewModel.ListElement eachListElement in Context.List)
					{
						if (eachListElement.Properties[propertyIndex].DisplayValue == null)
						{
							showError = true;
						}
					}
					if (showError)
					{
						string selectedPropertyValue = comboBox.SelectedItem == null ? "<Blank>" : comboBox.SelectedItem.ToString();

						if (ItemsLoaded)
						{
							if (MessageBox.Show("'" + selectedPropertyValue + "' did not correspond to a '" + Context.Properties[propertyIndex].PropertyName + "' property for one or more files.\n\nProceed and edit the missing properties in '[User Input]'?", "Error getting property values from Revit.", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
							{
								int i = 0;
								foreach (ViewModel.ListElement eachListElement in Context.List)
								{
									eachListElement.Properties[propertyIndex].DisplayValue = restorePropertyList[i];
									i++;
								}

								RestoreOldData = true;
								var index = comboBox.Items.IndexOf(e.RemovedItems[0].ToString());
								comboBox.SelectedIndex = (index != -1) ? index : 0;
							}
							else
							{
								comboBox.SelectedIndex = 0;
							}
						}
						else
						{
							comboBox.SelectedIndex = 0;
							// While loading, the column falls back to '[User Input]' and the
							// message is queued. If the user cancels in DataGrid1_TargetUpdated,
							// this combo is set to '<Revert...>'.
							ErrorComboBoxes.Add(comboBox);
							ErrorMessageOnLoad = ErrorMessageOnLoad + "'" + selectedPropertyValue + "' did not correspond to a '" + Context.Properties[propertyIndex].PropertyName + "' property for one or more files.\n";
						}
					}
				}
				else if (Context.ComboBoxSelectedIndex == 1)
				{
					// After a revert the combo goes back to '[User Input]', which raises this
					// handler again for that item and leaves the column editable.
					comboBox.SelectedIndex = 0;
				}
			}
		}

		/// <summary>
		/// Empties one cell of a row and locks it before a value source is applied, so rows the
		/// source has no value for end up empty and read-only. Date cells also lose their Date. An
		/// index of -1 clears the file name and locks the whole row.
		/// </summary>
		private void ClearItemProperty(ViewModel.ListElement item, int propertyIndex, int dataType)
		{
			if (propertyIndex != -1)
			{
				item.Properties[propertyIndex].DisplayValue = null;
				item.Properties[propertyIndex].IsReadOnly = true;
				if (dataType == 1)
				{
					item.Properties[propertyIndex].Date = null;
				}
			}
			else
			{
				item.FileName = null;
				item.IsReadOnly = true;
			}
		}

		/// <summary>
		/// Writes a generated or reverted value into one cell and sets its lock to readOnly. File
		/// names get their forbidden characters replaced and an extension added according to the
		/// row kind. Text is taken as it is, while dates must parse and enum values must be listed,
		/// or the cell is left untouched.
		/// </summary>
		private void UpdateItemProperty(ViewModel.ListElement item, int propertyIndex, int dataType, string parameterValue, Regex pattern, bool readOnly)
		{
			if (item.ModelFile && propertyIndex == -1)
			{
				// Model rows get the model-file extension from the literal below instead of
				// '.pdf'.
				parameterValue = pattern.Replace(parameterValue, "-");
				item.FileName = parameterValue + ".daluxbim";
				item.IsReadOnly = readOnly;
				return;
			}
			else if (propertyIndex == -1)
			{
				parameterValue = pattern.Replace(parameterValue, "-");
				item.FileName = parameterValue + ".pdf";
				item.IsReadOnly = readOnly;
				return;
			} 
			else if (dataType == 0)
			{
				item.Properties[propertyIndex].DisplayValue = parameterValue;
				item.Properties[propertyIndex].IsReadOnly = readOnly;
			}
			else if (dataType == 1)
			{
				DateTime convertedDate;
				// Only the exact 'MM/dd/yy' layout parses, and '/' stands for the current
				// culture's date separator. Under a culture that uses '/', '03/15/24' gives 15
				// March 2024 with the usual two-digit-year setting, while '2024-03-15' is rejected
				// and the Date stays as it was.
				if (DateTime.TryParseExact(parameterValue, "MM/dd/yy", CultureInfo.CurrentCulture, DateTimeStyles.None, out convertedDate))
				{
					item.Properties[propertyIndex].Date = convertedDate;
					item.Properties[propertyIndex].IsReadOnly = readOnly;
				}

			}
			else if (dataType == 2)
			{
				// An enum value missing from the dropdown list leaves the cell unchanged, which is
				// null after a clear. The enum check in ComboBox_SelectionChanged then reports it.
				if (item.Properties[propertyIndex].DropdownValues.Contains(parameterValue))
				{
					item.Properties[propertyIndex].DisplayValue = parameterValue;
					item.Properties[propertyIndex].IsReadOnly = readOnly;
				}
			}
		}

		/// <summary>
		/// Formats are 0 name, 1 number, 2 'number - name' and 3 'name - number', with anything
		/// else giving the name. A row without a number always gets just the name; for example,
		/// format 3 for a plain view 'Level 1' gives 'Level 1'.
		/// </summary>
		private static string GetCalbedexName(string name, string number, int formatIndex)
		{
			if (String.IsNullOrEmpty(number))
			{
				return name;
			}

			switch (formatIndex)
			{
				case 0:
					return name;
				case 1:
					return number;
				case 2:
					return number + " - " + name;
				case 3:
					return name + " - " + number;
				default:
					return name;
			}
		}

		/// <summary>
		/// Handles GotColumns, which arrives on the worker thread. Invoke runs the rebuild on the
		/// UI thread and blocks the worker until it has finished.
		/// </summary>
		private void CreateColumns(object sender, EventArgs e)
		{
			Dispatcher.Invoke(delegate
			{
				ClearColumns();
				CreateColumnsInternal();
			});
		}

		/// <summary>
		/// Removes only the columns this page added, leaving the grid's other columns in place.
		/// </summary>
		private void ClearColumns()
		{
			if (CustomColumns != null)
			{
				foreach (var c in CustomColumns)
					dataGrid1.Columns.Remove(c);
				CustomColumns = null;
			}
		}

		/// <summary>
		/// Appends, in order, Version when any file has one, Type, Status when the data asks for
		/// it, then one column per service column. With Columns null nothing is added, so a failed
		/// load leaves only the grid's other columns.
		/// </summary>
		private void CreateColumnsInternal()
		{
			if (Context.Columns != null)
			{
				if (CustomColumns == null)
				{
					CustomColumns = new List<DataGridColumn>();
				}

				var style = dataGrid1.FindResource("VersionStyle") as System.Windows.Style;

				if (Context.ShowVersionsColumn)
				{
					var column = ColumnCreatorHelper.DisplayColumn("Version", 50, "Version", style);
					dataGrid1.Columns.Add(column);
					CustomColumns.Add(column);
				}

				var typeColumn = ColumnCreatorHelper.DisplayColumn("Type", 50, "AssetType", style);
				dataGrid1.Columns.Add(typeColumn);
				CustomColumns.Add(typeColumn);

				if (Context.ShowStatusColumn)
				{
					var statusColumn = ColumnCreatorHelper.StatusPropertyColumn();
					dataGrid1.Columns.Add(statusColumn);
					CustomColumns.Add(statusColumn);
				}

				foreach (var column in Context.Columns)
				{
					var boxColumn = CreateColumn(column);

					dataGrid1.Columns.Add(boxColumn);
					CustomColumns.Add(boxColumn);
				}
			}
		}

		/// <summary>
		/// Finds the property whose master ID matches the column, together with its position, which
		/// the cell bindings use as Properties[position]. Single throws if no property matches or
		/// if more than one does.
		/// </summary>
		private DataGridColumn CreateColumn(BoxCADColumn column)
		{
			var p = Context.Properties.Single(x => x.PropertyDefinitionMasterID == column.PropertyDefinitionMasterID);
			var propertyIndex = Context.Properties.IndexOf(p);

			switch (column.ValueType)
			{
				case PropertyTypeEnum.Text:
				case PropertyTypeEnum.Note:
				return ColumnCreatorHelper.TextPropertyColumn(column, propertyIndex, ComboBox_Loaded, ComboBox_SelectionChanged);

				case PropertyTypeEnum.Date:
				case PropertyTypeEnum.DateTime:
				return ColumnCreatorHelper.DateDataGridColumnPropertyColumn(column, propertyIndex, ComboBox_Loaded, ComboBox_SelectionChanged);

				case PropertyTypeEnum.Enum:
				return ColumnCreatorHelper.EnumPropertyColumn(column, propertyIndex, ComboBox_Loaded, ComboBox_SelectionChanged);
			}
			// Date-time columns use the date picker too, as Pack sends both as ticks; other
			// types give null.
			return null;
		}

		/// <summary>
		/// Builds DataGrid columns in code from FrameworkElementFactory templates. Property columns
		/// bind their cells by index into each row's Properties and carry a header combo that
		/// drives ComboBox_SelectionChanged.
		/// </summary>
		public static class ColumnCreatorHelper
		{
			/// <summary>
			/// Makes a read-only text column bound to the named row property, refreshing whenever
			/// the row raises a change for it.
			/// </summary>
			public static DataGridColumn DisplayColumn(string columnName, int width, string bindingName, System.Windows.Style style)
			{
				var boxColumn = new DataGridTextColumn();
				boxColumn.HeaderTemplate = CustomHeaderTemplate(columnName, width, 0, false, null, null, 0, 0);
				boxColumn.Width = width;
				if (style != null)
				{
					boxColumn.ElementStyle = style;
				}
				boxColumn.IsReadOnly = true;

				var binding = new Binding();
				binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
				binding.Path = new PropertyPath(bindingName);

				boxColumn.Binding = binding;
				return boxColumn;
			}


			/// <summary>
			/// Builds a 56-unit-high vertical header stack: a source combo or an empty spacer, then
			/// a light-grey separator, then the caption. The combo lists the grid's
			/// DataContext.ComboBoxItems2 and calls the given Loaded and SelectionChanged handlers.
			/// </summary>
			public static DataTemplate CustomHeaderTemplate(string columnName, int width, int propertyMasterID, bool comboBox, 
				RoutedEventHandler loadedEventHandler, SelectionChangedEventHandler eventHandler, int propertyIndex, int dataType)
			{
				var topTemplate = new DataTemplate();
				var stackPanel_Factory = new FrameworkElementFactory(typeof(StackPanel));
				stackPanel_Factory.SetValue(StackPanel.OrientationProperty, Orientation.Vertical);
				stackPanel_Factory.SetValue(HeightProperty, 56.0);
				stackPanel_Factory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);

				if (comboBox)
				{					
					var comboBox_Factory = new FrameworkElementFactory(typeof(ComboBox));
					comboBox_Factory.SetValue(MarginProperty, new Thickness(0, 1, 0, 0));
					comboBox_Factory.SetValue(TagProperty, propertyIndex + "_" + dataType);
					// Names such as 'ID42' key this combo's choice in PackedBoxSelections and
					// UnpackedBoxSelections.
					comboBox_Factory.SetValue(NameProperty, "ID" + propertyMasterID.ToString());					
					var comboBoxRelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor);
					comboBoxRelativeSource.AncestorType = typeof(DataGrid);
					comboBox_Factory.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("DataContext.ComboBoxItems2") { RelativeSource = comboBoxRelativeSource });
					// The binding is OneWayToSource, so the view model never pushes an index back;
					// setting ComboBoxSelectedIndex in code does not move any combo.
					comboBox_Factory.SetBinding(Selector.SelectedIndexProperty, new Binding("DataContext.ComboBoxSelectedIndex") { RelativeSource = comboBoxRelativeSource, Mode = BindingMode.OneWayToSource });
					comboBox_Factory.AddHandler(Selector.SelectionChangedEvent, eventHandler);
					comboBox_Factory.AddHandler(Selector.LoadedEvent, loadedEventHandler);
					stackPanel_Factory.AppendChild(comboBox_Factory);
				}
				else
				{
					var textBlock_Factory = new FrameworkElementFactory(typeof(TextBlock));
					textBlock_Factory.SetValue(MarginProperty, new Thickness(0, 7, 0, 0));
					stackPanel_Factory.AppendChild(textBlock_Factory);
				}

				var separator_Factory = new FrameworkElementFactory(typeof(Separator));
				// The large negative side margins let the separator run past the edges of the
				// header cell.
				separator_Factory.SetValue(MarginProperty, new Thickness(-5000, 6, -5000, 6));
				separator_Factory.SetValue(BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray));

				var text_Factory = new FrameworkElementFactory(typeof(TextBlock));
				text_Factory.SetValue(WidthProperty, (double)width);
				text_Factory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
				text_Factory.SetValue(TextBlock.TextProperty, columnName);

				stackPanel_Factory.AppendChild(separator_Factory);
				stackPanel_Factory.AppendChild(text_Factory);
				topTemplate.VisualTree = stackPanel_Factory;
				return topTemplate;
			}

			/// <summary>
			/// Template column that shows the row's Path with a '...' button on the right calling
			/// clickHandler. The header width is worked out before Width is set to 250, so it comes
			/// from the column's default width, with 100 as the floor.
			/// </summary>
			public static DataGridColumn PathColumn(RoutedEventHandler clickHandler)
			{
				var boxColumn = new DataGridTemplateColumn();
				boxColumn.HeaderTemplate = CustomHeaderTemplate("Path", Math.Max(100, (int)boxColumn.Width.Value), 0, false, null, null, 0, 0);
				boxColumn.Width = (double)250;
				var template = new DataTemplate();
				{
					var grid_Factory = new FrameworkElementFactory(typeof(Grid));

					var textBlock_Factory = new FrameworkElementFactory(typeof(TextBlock));
					textBlock_Factory.SetBinding(TextBlock.TextProperty, new Binding("Path") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

					var button_Factory = new FrameworkElementFactory(typeof(Button));
					button_Factory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);
					button_Factory.SetValue(WidthProperty, 23.0);
					button_Factory.SetValue(ContentProperty, "...");
					button_Factory.AddHandler(Button.ClickEvent, clickHandler);

					grid_Factory.AppendChild(textBlock_Factory);					
					grid_Factory.AppendChild(button_Factory);	
					template.VisualTree = grid_Factory;					
					boxColumn.CellTemplate = template;
				}
				
				return boxColumn;
			}

			/// <summary>
			/// Builds a text box bound two-way to Properties[i].DisplayValue, read-only while that
			/// cell's IsReadOnly is true. Visibility follows the column's asset types: with both,
			/// every cell shows; drawings only, cells whose Drawing is true; models only, cells
			/// whose Drawing is false; with neither, all cells are hidden.
			/// </summary>
			public static DataGridColumn TextPropertyColumn(BoxCADColumn columnData, int propertyIndex, RoutedEventHandler loadedEventHandler, SelectionChangedEventHandler eventHandler)
			{
				var forModels = columnData.Types.Contains(AssetTypeEnum.Model);
				var forDrawings = columnData.Types.Contains(AssetTypeEnum.Drawing);

				// Width is at least 100: a ColumnWidth of 80 gives 100, and 150 stays 150.
				var boxColumn = new DataGridTemplateColumn
				{
					HeaderTemplate = CustomHeaderTemplate(columnData.Name, 
					 			Math.Max(100, columnData.ColumnWidth), columnData.PropertyDefinitionMasterID, true, loadedEventHandler, eventHandler, propertyIndex, 0),
					Width = (double)Math.Max(100, columnData.ColumnWidth)
				};
				var template = new DataTemplate();

				const string enclosingPropertyName = "Properties";

				const string displayedPropertyName = "DisplayValue";
				// For propertyIndex 3 these paths read 'Properties[3].DisplayValue',
				// 'Properties[3].IsReadOnly' and 'Properties[3].Drawing'.
				var binding = new PropertyPath(String.Format("{0}[{1}].{2}", enclosingPropertyName, propertyIndex, displayedPropertyName));
				const string isReadOnlyName = "IsReadOnly";
				var readOnlybinding = new PropertyPath(String.Format("{0}[{1}].{2}", enclosingPropertyName, propertyIndex, isReadOnlyName));
				const string IsDrawing = "Drawing";
				var drawingBinding = new PropertyPath(String.Format("{0}[{1}].{2}", enclosingPropertyName, propertyIndex, IsDrawing));

				var textBox_Factory = new FrameworkElementFactory(typeof(TextBox));
				textBox_Factory.SetBinding(TextBox.TextProperty, new Binding { Path = binding, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
				textBox_Factory.SetBinding(TextBox.IsReadOnlyProperty, new Binding { Path = readOnlybinding, Mode = BindingMode.OneWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
				textBox_Factory.SetValue(VerticalContentAlignmentProperty, VerticalAlignment.Center);
				var textBoxStyle = new Style();
				textBoxStyle.TargetType = typeof(TextBox);

				// Read-only cells look like plain text, with no border, a white border brush and
				// an arrow cursor. Editable ones get a grey border and an I-beam cursor.
				var textBoxStyle_DataTrigger1 = new DataTrigger();
				textBoxStyle_DataTrigger1.Binding = new Binding { Path = readOnlybinding, Mode = BindingMode.OneWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
				textBoxStyle_DataTrigger1.Value = true;
				textBoxStyle_DataTrigger1.Setters.Add(new Setter(TextBox.BorderThicknessProperty, new Thickness(0)));
				textBoxStyle_DataTrigger1.Setters.Add(new Setter(TextBox.BorderBrushProperty, (System.Windows.Media.SolidColorBrush)(new System.Windows.Media.BrushConverter().ConvertFrom("#ffffffff"))));
				textBoxStyle_DataTrigger1.Setters.Add(new Setter(TextBox.CursorProperty, Cursors.Arrow));

				var textBoxStyle_DataTrigger2 = new DataTrigger();
				textBoxStyle_DataTrigger2.Binding = new Binding { Path = readOnlybinding, Mode = BindingMode.OneWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
				textBoxStyle_DataTrigger2.Value = false;
				textBoxStyle_DataTrigger2.Setters.Add(new Setter(TextBox.BorderThicknessProperty, new Thickness(1)));
				textBoxStyle_DataTrigger2.Setters.Add(new Setter(TextBox.BorderBrushProperty, (System.Windows.Media.SolidColorBrush)(new System.Windows.Media.BrushConverter().ConvertFrom("#aaaaaa"))));
				textBoxStyle_DataTrigger2.Setters.Add(new Setter(TextBox.CursorProperty, Cursors.IBeam));


				textBoxStyle.Triggers.Add(textBoxStyle_DataTrigger1);
				textBoxStyle.Triggers.Add(textBoxStyle_DataTrigger2);
				textBox_Factory.SetValue(StyleProperty, textBoxStyle);

				// BoolToVisibilityConverter gives Hidden, not Collapsed, so hidden cells keep
				// their space in the row.
				if (forDrawings && forModels) { textBox_Factory.SetValue(VisibilityProperty, Visibility.Visible); }
				else if (forDrawings) { textBox_Factory.SetBinding(VisibilityProperty, new Binding { Path = drawingBinding, Converter = new BoolToVisibilityConverter(), UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }); }
				else if (forModels) { textBox_Factory.SetBinding(VisibilityProperty, new Binding { Path = drawingBinding, Converter = new BoolToVisibilityConverter { Inverse = true }, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }); }
				else { textBox_Factory.SetValue(VisibilityProperty, Visibility.Hidden); }

				template.VisualTree = textBox_Factory;
				boxColumn.CellTemplate = template;
				return boxColumn;
			}

			/// <summary>
			/// Builds a date picker bound to Properties[i].Date. IsHitTestVisible is the inverse of
			/// IsReadOnly, so locked cells ignore the mouse. Header type 1 makes the handler treat
			/// the column as dates.
			/// </summary>
			public static DataGridColumn DateDataGridColumnPropertyColumn(BoxCADColumn columnData, int propertyIndex, RoutedEventHandler loadedEventHandler, SelectionChangedEventHandler eventHandler)
			{
				var forModels = columnData.Types.Contains(AssetTypeEnum.Model);
				var forDrawings = columnData.Types.Contains(AssetTypeEnum.Drawing);

				var boxColumn = new DataGridTemplateColumn
				{
					HeaderTemplate = CustomHeaderTemplate(columnData.Name, Math.Max(100, columnData.ColumnWidth), columnData.PropertyDefinitionMasterID, true, loadedEventHandler, eventHandler, propertyIndex, 1),
					Width = (double)Math.Max(100, columnData.ColumnWidth)
				};
				var template = new DataTemplate();

				const string enclosingPropertyName = "Properties";

				const string isReadOnlyName = "IsReadOnly";
				var isReadOnlyBinding = new PropertyPath(String.Format("{0}[{1}].{2}", enclosingPropertyName, propertyIndex, isReadOnlyName));
				const string selectedDateName = "Date";
				var selectedDateBinding = new PropertyPath(String.Format("{0}[{1}].{2}", enclosingPropertyName, propertyIndex, selectedDateName));
				const string IsDrawing = "Drawing";
				var drawingBinding = new PropertyPath(String.Format("{0}[{1}].{2}", enclosingPropertyName, propertyIndex, IsDrawing));

				var datePicker_Factory = new FrameworkElementFactory(typeof(DatePicker));
				datePicker_Factory.SetBinding(DatePicker.SelectedDateProperty, new Binding { Path = selectedDateBinding, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
				datePicker_Factory.SetBinding(DatePicker.IsHitTestVisibleProperty, new Binding { Path = isReadOnlyBinding, Converter = new BoolInvertConverter(), Mode = BindingMode.OneWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
				datePicker_Factory.SetValue(DatePicker.IsTodayHighlightedProperty, true);
				datePicker_Factory.SetValue(VerticalContentAlignmentProperty, VerticalAlignment.Center);
				var datePickerStyle = new Style();
				datePickerStyle.TargetType = typeof(DatePicker);

				// Styles by state: a locked picker with no date gets a white foreground, a locked
				// picker a white border, and an unlocked one black text with a grey border.
				var datePickerStyle_MultiDataTrigger1 = new MultiDataTrigger();
				var datePickerStyle_MultiDataTrigger1_Condition1 = new Condition { Binding = new Binding { Path = isReadOnlyBinding, Mode = BindingMode.OneWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Value = "true" };
				var datePickerStyle_MultiDataTrigger1_Condition2 = new Condition { Binding = new Binding { Path = selectedDateBinding, Mode = BindingMode.OneWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Value = null };
				datePickerStyle_MultiDataTrigger1.Conditions.Add(datePickerStyle_MultiDataTrigger1_Condition1);
				datePickerStyle_MultiDataTrigger1.Conditions.Add(datePickerStyle_MultiDataTrigger1_Condition2);
				datePickerStyle_MultiDataTrigger1.Setters.Add(new Setter(TextBox.ForegroundProperty, (System.Windows.Media.SolidColorBrush)(new System.Windows.Media.BrushConverter().ConvertFrom("#ffffffff"))));

				var datePickerStyle_MultiDataTrigger2 = new MultiDataTrigger();
				var datePickerStyle_MultiDataTrigger2_Condition1 = datePickerStyle_MultiDataTrigger1_Condition1;
				datePickerStyle_MultiDataTrigger2.Conditions.Add(datePickerStyle_MultiDataTrigger2_Condition1);
				datePickerStyle_MultiDataTrigger2.Setters.Add(new Setter(TextBox.BorderBrushProperty, (System.Windows.Media.SolidColorBrush)(new System.Windows.Media.BrushConverter().ConvertFrom("#ffffffff"))));

				var datePickerStyle_MultiDataTrigger3 = new MultiDataTrigger();
				var datePickerStyle_MultiDataTrigger3_Condition1 = new Condition { Binding = new Binding { Path = isReadOnlyBinding, Mode = BindingMode.OneWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Value = "false" };
				datePickerStyle_MultiDataTrigger3.Conditions.Add(datePickerStyle_MultiDataTrigger3_Condition1);
				datePickerStyle_MultiDataTrigger3.Setters.Add(new Setter(TextBox.ForegroundProperty, (System.Windows.Media.SolidColorBrush)(new System.Windows.Media.BrushConverter().ConvertFrom("#000000"))));
				datePickerStyle_MultiDataTrigger3.Setters.Add(new Setter(TextBox.BorderBrushProperty, (System.Windows.Media.SolidColorBrush)(new System.Windows.Media.BrushConverter().ConvertFrom("#aaaaaa"))));

				datePickerStyle.Triggers.Add(datePickerStyle_MultiDataTrigger1);
				datePickerStyle.Triggers.Add(datePickerStyle_MultiDataTrigger2);
				datePickerStyle.Triggers.Add(datePickerStyle_MultiDataTrigger3);
				datePicker_Factory.SetValue(StyleProperty, datePickerStyle);

				if (forDrawings && forModels) { datePicker_Factory.SetValue(VisibilityProperty, Visibility.Visible); }
				else if (forDrawings) { datePicker_Factory.SetBinding(VisibilityProperty, new Binding { Path = drawingBinding, Converter = new BoolToVisibilityConverter(), UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }); }
				else if (forModels) { datePicker_Factory.SetBinding(VisibilityProperty, new Binding { Path = drawingBinding, Converter = new BoolToVisibilityConverter { Inverse = true }, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }); }
				else { datePicker_Factory.SetValue(VisibilityProperty, Visibility.Hidden); }

				template.VisualTree = datePicker_Factory;
				boxColumn.CellTemplate = template;

				return boxColumn;
			}

			/// <summary>
			/// Builds a combo of Properties[i].DropdownValues whose selected item is bound to
			/// DisplayValue and which is disabled while IsReadOnly is true. Header type 2 turns on
			/// the dropdown-match check in ComboBox_SelectionChanged.
			/// </summary>
			public static DataGridColumn EnumPropertyColumn(BoxCADColumn columnData, int propertyIndex, RoutedEventHandler loadedEventHandler, SelectionChangedEventHandler eventHandler)
			{
				var forModels = columnData.Types.Contains(AssetTypeEnum.Model);
				var forDrawings = columnData.Types.Contains(AssetTypeEnum.Drawing);

				var boxColumn = new DataGridTemplateColumn
				{
					HeaderTemplate = CustomHeaderTemplate(columnData.Name, Math.Max(100, columnData.ColumnWidth), columnData.PropertyDefinitionMasterID, true, loadedEventHandler, eventHandler, propertyIndex, 2),
					Width = (double)Math.Max(100, columnData.ColumnWidth)
				};
				var template = new DataTemplate();

				const string enclosingPropertyName = "Properties";

				const string dropdownValuesName = "DropdownValues";
				var dropdownValuesBinding = new PropertyPath(String.Format("{0}[{1}].{2}", enclosingPropertyName, propertyIndex, dropdownValuesName));
				const string selectedDisplayValue = "DisplayValue";
				var selectedDisplayValueBinding = new PropertyPath(String.Format("{0}[{1}].{2}", enclosingPropertyName, propertyIndex, selectedDisplayValue));
				const string isReadOnlyName = "IsReadOnly";
				var readOnlybinding = new PropertyPath(String.Format("{0}[{1}].{2}", enclosingPropertyName, propertyIndex, isReadOnlyName));
				const string IsDrawing = "Drawing";
				var drawingBinding = new PropertyPath(String.Format("{0}[{1}].{2}", enclosingPropertyName, propertyIndex, IsDrawing));

				var comboBox_Factory = new FrameworkElementFactory(typeof(ComboBox));
				comboBox_Factory.SetBinding(Selector.SelectedItemProperty, new Binding { Path = selectedDisplayValueBinding, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
				comboBox_Factory.SetBinding(ItemsControl.ItemsSourceProperty, new Binding { Path = dropdownValuesBinding, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
				comboBox_Factory.SetBinding(IsEnabledProperty, new Binding { Path = readOnlybinding, Converter = new BoolInvertConverter(), UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
				comboBox_Factory.SetValue(VerticalContentAlignmentProperty, VerticalAlignment.Center);

				if (forDrawings && forModels) { comboBox_Factory.SetValue(VisibilityProperty, Visibility.Visible); }
				else if (forDrawings) { comboBox_Factory.SetBinding(VisibilityProperty, new Binding { Path = drawingBinding, Converter = new BoolToVisibilityConverter(), UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }); }
				else if (forModels) { comboBox_Factory.SetBinding(VisibilityProperty, new Binding { Path = drawingBinding, Converter = new BoolToVisibilityConverter { Inverse = true }, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }); }
				else { comboBox_Factory.SetValue(VisibilityProperty, Visibility.Hidden); }

				template.VisualTree = comboBox_Factory;
				boxColumn.CellTemplate = template;
				return boxColumn;
			}

			/// <summary>
			/// Builds a per-row status combo that lists SelectableStatuses by Value and stores the
			/// chosen Key in SelectedStatus. It shows only for rows whose ShowStatusColumn is true,
			/// and its header has no source combo.
			/// </summary>
			public static DataGridColumn StatusPropertyColumn()
			{
				var boxColumn = new DataGridTemplateColumn();
				boxColumn.Width = (double)250;
				boxColumn.HeaderTemplate = CustomHeaderTemplate("Status", Math.Max(100, (int)boxColumn.Width.Value), 0, false, null, null, 0, 0);

				var template = new DataTemplate();

				var comboBox_Factory = new FrameworkElementFactory(typeof(ComboBox));
				var selectedValueName = "SelectedStatus";
				var selectableValuesName = "SelectableStatuses";
				var valueName = "Value";
				var keyName = "Key";
				var dropdownValuesBinding = new PropertyPath(selectableValuesName);
				var selectedValueBinding = new PropertyPath(selectedValueName);
				var pathToVisibilityBinding = new PropertyPath("ShowStatusColumn");
				comboBox_Factory.SetBinding(Selector.SelectedValueProperty, new Binding { Path = selectedValueBinding, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
				comboBox_Factory.SetBinding(ItemsControl.ItemsSourceProperty, new Binding { Path = dropdownValuesBinding, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
				comboBox_Factory.SetValue(ItemsControl.DisplayMemberPathProperty, valueName);
				comboBox_Factory.SetValue(Selector.SelectedValuePathProperty, keyName);
				comboBox_Factory.SetValue(VerticalContentAlignmentProperty, VerticalAlignment.Center);
				comboBox_Factory.SetBinding(VisibilityProperty, new Binding { Path = pathToVisibilityBinding, Converter = new BoolToVisibilityConverter(), UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

				template.VisualTree = comboBox_Factory;
				boxColumn.CellTemplate = template;
				return boxColumn;
			}
		}

		/// <summary>
		/// Builds a backslash-separated folder path by following ParentID from a folder up to its
		/// root.
		/// </summary>
		public static class FolderPathHelper
		{
			/// <summary>
			/// No folder gives ''. An ID that is not in allFolders makes First throw.
			/// </summary>
			public static string GetFolderPath(int? folderID, List<BoxCADFolder> allFolders)
			{
				if (!folderID.HasValue)
					return "";
				return GetFolderPath(allFolders.First(f => f.ID == folderID), allFolders);
			}

			/// <summary>
			/// Names are gathered leaf first and then reversed. For example, Leaf (parent 2), Docs
			/// (ID 2, parent 1) and Project (ID 1, no parent) give 'Project\Docs\Leaf'.
			/// </summary>
			public static string GetFolderPath(BoxCADFolder folder, IEnumerable<BoxCADFolder> allFolders)
			{
				var folders = GetFolderPathRecursive(folder, allFolders);
				folders.Reverse();
				return String.Join("\\", folders);
			}

			/// <summary>
			/// Climbs one level per call until it reaches a folder without a ParentID. A parent ID
			/// missing from allFolders makes First throw.
			/// </summary>
			private static List<string> GetFolderPathRecursive(BoxCADFolder folder, IEnumerable<BoxCADFolder> allFolders)
			{
				var names = new List<string>();
				names.Add(folder.Name);
				if (!folder.ParentID.HasValue)
				{
					return names;
				}

				var nextFolder = allFolders.First(f => f.ID == folder.ParentID);
				names.AddRange(GetFolderPathRecursive(nextFolder, allFolders));
				return names;
			}
		}
	}
}

/*
 * Wizard page that lets the user pair each Revit level used by the exported views and sheets with
 * a level on the server, or mark it to be created under a new name. In FM mode the user also picks
 * a level type and a default drawing. Activate queues ViewModel.UpdateSettings on a thread-pool
 * thread. It fetches the server levels, then on the UI dispatcher collects levels from the chosen
 * views, preselects a match for each by elevation and publishes the rows as List. Combo-box
 * changes edit the rows in place, and Commit turns the rows into Options.LevelMappings before
 * raising CommitComplete.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using RevitPlugin.CADService;
using RevitPlugin.Components;

namespace RevitPlugin.Bim.Wizard
{
	/// <summary>
	/// Interaction logic for LevelMapping.xaml
	/// </summary>
	public partial class LevelMapping : UserControl, IPage
	{
		
		/// <summary>
		/// Reads and writes through Context, so the ViewModel created in the constructor must have
		/// its Options assigned before Activate or SkipPage reads them.
		/// </summary>
		public PublishingOptions Options
		{
			get { return Context.Options; }
			set { Context.Options= value; }
		}
		#region IPage Members

		public string Title
		{
			get { return "Level Mapping"; }
		}

		public bool SkipPage
		{
			// The page is shown only when the export is not surroundings-only, levels are allowed
			// and at least one view or sheet is not marked for deletion.
			get
			{
				if (!Context.Options.SurroundingsOnly && Context.Options.LevelsAllowed)
				{
					//workaround for missing levels
					return Context.Options.Views.Count(x => x.Operation != PublishingOptions.SheetSelectionObject.UpdateOperation.Delete) +
						Context.Options.Sheets.Count(x => x.Operation != PublishingOptions.SheetSelectionObject.UpdateOperation.Delete) == 0;
				}
				return true;
			}
		}

		
		public LevelMapping()
		{
			InitializeComponent();
			// The ViewModel is built here, on the UI thread, which matters for the AsyncOperation
			// it creates when constructed.
			Context = new ViewModel();
			Context.ReadyChanged += ContextReadyChanged;
		}

		
		public void Activate()
		{
			// Run asynchrones UpdateSettings
			Context.IsRevitFM = Options.IsRevitFM;
			// IsRevitFM is copied before loading starts so bindings see it at once; the page's
			// Dispatcher is passed as the work-item state so UpdateSettings can marshal Revit
			// calls back to the UI thread.
			ThreadPool.QueueUserWorkItem(Context.UpdateSettings, Dispatcher);
		}

		public ViewModel Context
		{
			// The ViewModel lives as the control's DataContext, so the XAML bindings and this
			// property refer to the same object; setting DataContext elsewhere replaces it.
			get { return DataContext as ViewModel; }
			set { DataContext = value; }
		}

		#endregion

		
		#region INotifyPropertyChanged Members

		public event EventHandler ReadyChanged;
		/// <summary>
		/// Forwards the ViewModel's ReadyChanged unchanged; when raised by NextEnabled, sender and
		/// arguments are both null.
		/// </summary>
		void ContextReadyChanged(object sender, EventArgs e)
		{
			var handler = ReadyChanged;
			if (handler != null) handler(sender, e);
		}

		#endregion

		/// <summary>
		/// One entry in a row's default-drawing combo; the "&lt;Level Cut&gt;" entry built in
		/// UpdateSettings is the one with an empty ExternalID.
		/// </summary>
		public class DefaultDrawingElement
		{
			public string                                                         DefaultDrawingName { get; set; }
			public string                                                         DefaultDrawingExternalID;
		}

		/// <summary>
		/// Two elements are equal when their ExternalIDs match, whatever their names; GetHashCode
		/// needs a non-null element with a non-null ID.
		/// </summary>
		public class DefaultDrawingComparer : IEqualityComparer<DefaultDrawingElement>
		{
			public bool Equals(DefaultDrawingElement x, DefaultDrawingElement y)
			{
				if(x == null && y ==null) return true;
				if((x==null) && (y!=null)) return false;
				if((x!=null) && (y==null)) return false;
				return (x.DefaultDrawingExternalID == y.DefaultDrawingExternalID);
			}

			public int GetHashCode(DefaultDrawingElement obj)
			{
				return obj.DefaultDrawingExternalID.GetHashCode();
			}
		}

		private void PreviousClick(object sender, RoutedEventArgs e)
		{
			var handler = PreviousClicked;
			if (handler != null) handler(sender, e);
		}
		#region IPage Members


		public event RoutedEventHandler PreviousClicked;

		public bool NextEnabled
		{
			get { return Context.NextEnabled; }
		}

		/// <summary>
		/// Next only commits; moving on is left to CommitComplete subscribers.
		/// </summary>
		private void NextClick(object sender, RoutedEventArgs e)
		{
			Commit();
		}

		#endregion

		public event VoidEventHandler CommitComplete;

		/// <summary>
		/// Does nothing unless CommitComplete has a subscriber. Otherwise it rebuilds LevelMappings
		/// from scratch, one entry per row in display order, always carrying NewLevelText as the
		/// new name. A row on "&lt;create new&gt;" yields a null CalbedexExternalID. In FM mode
		/// DefaultDrawingIndex must point into the row's DefaultDrawingList.
		/// </summary>
		public void Commit()
		{
			if (CommitComplete != null)
			{
				Context.Options.LevelMappings.Clear();
				foreach (ViewModel.ListElement row in Context.List)
				{
					var level = new PublishingOptions.LevelMapping
					            	{
					            		RevitElementID = row.LevelElementID,
					            		CalbedexExternalID = row.CalbedexLevelIndex >= 0 ? row.CalbedexLevelList[row.CalbedexLevelIndex].ExternalID : null,
					            		NewName = row.NewLevelText,
					            	};
					if (Options.IsRevitFM)
					{
						// The chosen drawing's ExternalID is stored, which is "" for "<Level
						// Cut>".
						level.DefaultDrawingID = row.DefaultDrawingList[row.DefaultDrawingIndex].DefaultDrawingExternalID;
						level.LevelType	       = row.LevelUserType;
					}
					Context.Options.LevelMappings.Add(level);
				}

				CommitComplete();
			}
		}

		private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The row is the ListElement bound to the combo's grid line; the three combos are told
			// apart by their XAML Name.
			ViewModel.ListElement row = (sender as ComboBox).DataContext as ViewModel.ListElement;
			ComboBox              box  = (ComboBox) sender;
			int                   index= box.SelectedIndex;

			if(box.Name == "CalbedexLevelCombo")
			{
				// Choosing another server level in FM mode also takes over its level type and
				// reloads the drawing choices for its elevation, keeping the old list when none
				// lies within 2 mm. A cleared selection (-1) is left to the reset below.
				if(index >= 0 && row.CalbedexLevelIndex != index && Context.Options.IsRevitFM)
				{
					ViewModel.ListElement.CalbedexLevelElement daluxlevel = row.CalbedexLevelList[index];
					// LevelUserType's setter raises no notification, so the binding is refreshed
					// by hand.
					row.LevelUserType = daluxlevel.LevelUserType;
					row.OnPropertyChanged("LevelUserType");
					List<DefaultDrawingElement> newdefaultlist = null;
					if(daluxlevel.Elevation.HasValue)
					{
						// Among the per-elevation lists, the first key within 2 mm of the chosen
						// level's elevation wins, in the dictionary's enumeration order.
						newdefaultlist = Context.DefaultDrawingList.Where(k => HasMinimalDifference(k.Key, daluxlevel.Elevation.Value, 0.002d)).Select(k => k.Value).FirstOrDefault();
					}
					
					if(newdefaultlist != null)
					{
						
						row.DefaultDrawingList           = newdefaultlist; 
					}
					row.OnPropertyChanged("DefaultDrawingList");

					// IndexOf compares by reference, since DefaultDrawingElement does not override
					// Equals. The level's own DefaultDrawing instance was added to the list keyed
					// by its elevation in UpdateSettings, so it can be found there; otherwise
					// index 0, "<Level Cut>", is selected.
					int newdrawingindex = row.DefaultDrawingList.IndexOf(daluxlevel.DefaultDrawing);
					if(newdrawingindex >= 0)
					{
						row.DefaultDrawingIndex = newdrawingindex;
					}
					else
					{
						row.DefaultDrawingIndex = 0;
					}
					row.OnPropertyChanged("DefaultDrawingIndex");
				}
				// Stored only after the FM block, which compares the old index with the new one so
				// reselecting the same level does not reset its drawing and type.
				row.CalbedexLevelIndex = index;
				// Only negative indices are reset to 0.
				if(row.CalbedexLevelIndex >= 0)
				{
					row.CalbedexLevelText  = row.CalbedexLevelList[row.CalbedexLevelIndex].Name;
				}
				else
				{
					row.CalbedexLevelIndex = 0;
				}
				row.OnPropertyChanged("CalbedexLevelIndex");
				// NewLevelNameVisibility is computed from the index, so it is notified after every
				// change.
				row.OnPropertyChanged("NewLevelNameVisibility");
			}

			if(Context.IsRevitFM && box.Name == "DefaultLevelCombo")
			{
				// Commit later reads the drawing at this index.
				row.DefaultDrawingIndex = box.SelectedIndex;
			}

			if(Context.IsRevitFM && box.Name == "LevelTypeCombo")
			{
				// Combo index i becomes enum value i+1, offsetting for the first value that
				// LevelUserTypes leaves out; index 0 gives value 1.
				row.LevelUserType       = (LevelUserTypeEnum) (box.SelectedIndex+1);
			}
		}

		/// <summary>
		/// Inclusive test that value2 lies within tolerance of value1: with value1 = 3.0 and
		/// tolerance 0.002 the range is 2.998 to 3.002, so 3.0015 passes and 3.0025 does not.
		/// </summary>
		public static bool HasMinimalDifference(double value1, double value2, double tolerance = 0.002)
		{
			double minValue = value1 - tolerance;
			double maxValue = value1 + tolerance;

			if (value2 >= minValue && value2 <= maxValue)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Holds the loaded rows, the per-elevation drawing lists and the ready flag;
		/// UpdateSettings fills them from a pool thread, assigning List on the dispatcher.
		/// </summary>
		public class ViewModel : INotifyPropertyChanged
		{
			public ViewModel()
			{
			}

			bool _isRevitFM;
			public bool IsRevitFM
			{
				get
				{
					return _isRevitFM;
				}
				set
				{
					_isRevitFM = value;
					OnPropertyChanged("IsRevitFM");
				}
			}

			public class ListElement : INotifyPropertyChanged
			{
				string _CalbedexLevelText;
				string _NewLevelText;
				LevelUserTypeEnum _LevelUserType = LevelUserTypeEnum.Unknown;
				int _DefaultDrawingIndex = 0;
				List<DefaultDrawingElement> _DefaultDrawingList;

				/// <summary>
				/// Public so the page's selection handler can refresh properties whose setters do
				/// not notify, such as LevelUserType and CalbedexLevelIndex.
				/// </summary>
				public void OnPropertyChanged(string propertyName)
				{
					
					PropertyChangedEventHandler p = PropertyChanged;
					if (p != null) p(this, new PropertyChangedEventArgs(propertyName));


				}
				public event PropertyChangedEventHandler PropertyChanged;
			 

				/// <summary>
				/// LevelElementID is the Revit level's integer ElementId; Elevation is the level's
				/// project elevation in metres plus the shared origin's Y.
				/// </summary>
				public int LevelElementID;
				public string Name;
				public double Elevation;
				public string CalbedexLevelText
				{
					get
					{
						return _CalbedexLevelText; 
					}
					set
					{
						if(_CalbedexLevelText != value )
						{
							_CalbedexLevelText = value;
							OnPropertyChanged("CalbedexLevelText");
						}
					}
				}
				public string NewLevelText
				{
					get
					{
						return _NewLevelText;
					}
					set
					{
						if(_NewLevelText != value)
						{
							_NewLevelText = value;
							OnPropertyChanged("NewLevelText");
						}
					}
				}
				public string RevitLevel { get; set; }
				public List<CalbedexLevelElement> CalbedexLevelList { get; set; }
				/// <summary>
				/// Index into CalbedexLevelList; -1 only while loading, since UpdateSettings sets a
				/// valid index before the row is shown.
				/// </summary>
				public int CalbedexLevelIndex { get; set; }

				/// <summary>
				/// List of default sheets for drawing, for each Level(row in list)
				/// If user changes Level type , need to get new list of Default Sheets for drawings
				/// </summary>
				public List<DefaultDrawingElement> DefaultDrawingList
				{
					get
					{
						return _DefaultDrawingList; 
					}
					set
					{
						if(_DefaultDrawingList != value)
						{
							_DefaultDrawingList = value;
							OnPropertyChanged("DefaultDrawingList");
						}
					}
				}
				
				/// <summary>
				/// We need an index to understand what value of DefaultDrawingList is selected
				/// </summary>
				public int DefaultDrawingIndex
				{
					get
					{
						return _DefaultDrawingIndex;
					}
					set
					{
						if(_DefaultDrawingIndex != value)
						{
							_DefaultDrawingIndex = value;
							OnPropertyChanged("DefaultDrawingIndex");
						}
					}
				}

				public LevelUserTypeEnum LevelUserType
				{
					get
					{
						return _LevelUserType;
					}
					// Stores without raising PropertyChanged, so code changing it must call
					// OnPropertyChanged("LevelUserType") itself.
					set
					{
						if(_LevelUserType != value)
						{
							_LevelUserType = value;
						}
					}
	}

				public Visibility NewLevelNameVisibility
				{
					// The new-name text box shows only when the selected entry has no ExternalID,
					// which is the "<create new>" entry.
					get
					{
						if (CalbedexLevelIndex < 0 ||
							CalbedexLevelList[CalbedexLevelIndex].ExternalID != null) return Visibility.Collapsed;
						return Visibility.Visible;
					}
				}



		/// <summary>
		/// One server level as offered in a row's combo; Elevation is null only for "&lt;create
		/// new&gt;", because server levels without an elevation are filtered out.
		/// </summary>
		public class CalbedexLevelElement
				{
					public string Name { get; set; }
					public string ExternalID;
					public LevelUserTypeEnum LevelUserType { get; set; }
					public DefaultDrawingElement DefaultDrawing { get; set; }
					public double? Elevation { get; set; }
				}
			}

			public PublishingOptions Options { get; set; }

			private bool _nextEnabled;
			public bool NextEnabled
			{
				get { return _nextEnabled; }
				// PropertyChanged is raised on the calling thread, while ReadyChanged is posted
				// through the AsyncOperation so listeners receive it on the thread that built the
				// ViewModel; neither fires unless the value changes.
				set
				{
					if (_nextEnabled != value)
					{
						_nextEnabled = value;
						OnPropertyChanged("NextEnabled");
						_asyncOperation.Post(
							state =>
							{
								var handler = ReadyChanged;
								if (handler != null) handler(null, null);
							}, null);
					}
				}
			}

			public List<LevelUserTypeEnum> LevelUserTypes
			{
				get {
					// Enum.GetValues returns values sorted by underlying value, so the entry
					// dropped is the lowest.
					List<LevelUserTypeEnum>  values = Enum.GetValues(typeof(LevelUserTypeEnum)).Cast<LevelUserTypeEnum>().ToList();
					return values.GetRange(1,values.Count-1);} //remove the unknown value
			}

			private ObservableItemCollection<ListElement> _List;
			public ObservableItemCollection<ListElement> List
			{
				get { return _List; }
				set
				{
					_List = value;
					OnPropertyChanged("List");
				}
			}

			/// <summary>
			/// Keyed by elevation in metres. The key -1 holds the fallback list with only
			/// "&lt;Level Cut&gt;", server-level elevations hold that entry plus the level's
			/// default drawing, and FM plan views add keys rounded to 3 decimals. Rows receive
			/// these list instances directly, so rows on the same key share one list.
			/// </summary>
			public Dictionary<double, List<DefaultDrawingElement>> DefaultDrawingList { get; set; }

			#region INotifyPropertyChanged Members

			private void OnPropertyChanged(string propertyName)
			{
				if (PropertyChanged != null)
					PropertyChanged(this,
						new PropertyChangedEventArgs(propertyName));
			}

			public event PropertyChangedEventHandler PropertyChanged;

			#endregion

			public event EventHandler ReadyChanged;

			internal void UpdateSettings(Object odispatcher)
			{
				// Next is disabled first so the page reports not-ready while loading.
				NextEnabled = false;
				var existing = new ViewLevel[]{};
				var dict = new Dictionary<double, string>();
				// Runs on a thread-pool thread, so the server call does not block the UI; only the
				// Revit document access and the List assignment are marshalled to the dispatcher.
				// A failed call is shown and leaves Next disabled.
				CADService.LevelMapping data;
				try
				{
					data = Options.GetService().GetLevels(Options.BuildingID, Options.BuildingModelID);
				}
				catch (Exception)
				{
					MessageBox.Show("Error communicating with server");
					return;
				}
				if(data.Levels != null && data.Levels.Count > 0)
				{ 
					existing = data.Levels.ToArray();
				}
				// Later mappings with the same elevation overwrite earlier ones.
				foreach (ResponseLevelsElevationMapping eM in data.ElevationMappings)
				{
					dict[eM.Elevation] = eM.ExternalID;
				}
				// Dropping levels without a usable elevation keeps the later Value and double
				// casts safe from null, and keeps indices into existing aligned with daluxlist.
				existing = existing.Where(x => (x.Elevation != null) && !double.IsNaN((double)x.Elevation)).ToArray();
				var daluxlist = new List<ViewModel.ListElement.CalbedexLevelElement>();

				// One shared "<Level Cut>" instance heads every drawing list; its empty ExternalID
				// is what Commit stores when it is chosen.
				DefaultDrawingElement levelcut	= new DefaultDrawingElement{ DefaultDrawingName ="<Level Cut>", DefaultDrawingExternalID = "" };

				DefaultDrawingList = new Dictionary<double, List<DefaultDrawingElement>>();
				DefaultDrawingList[-1] = new List<DefaultDrawingElement>{levelcut};
				
				foreach(ViewLevel vl in existing)
				{
					ViewModel.ListElement.CalbedexLevelElement daluxlevel = new ViewModel.ListElement.CalbedexLevelElement()
					{
						Name = vl.Name + " [" + ((double)vl.Elevation).ToString("0.##", CultureInfo.InvariantCulture) + "m]",
						ExternalID						= vl.ExternalID,
						LevelUserType					= vl.UserType,
						Elevation						= vl.Elevation
					};
					if (Options.IsRevitFM) 
					{
						daluxlevel.DefaultDrawing = new DefaultDrawingElement()	// Default Drawing
						{
									DefaultDrawingName = vl.DefaultDrawingName,
									DefaultDrawingExternalID = vl.DefaultDrawingExternalID
						};
					}
					daluxlist.Add(daluxlevel);
					if (Options.IsRevitFM)
					{
						if(daluxlevel.DefaultDrawing.DefaultDrawingExternalID == "")
						{
							// Two server levels at the same elevation share one key here, and the
							// later one's list replaces the earlier.
							DefaultDrawingList[(double)daluxlevel.Elevation] = new List<DefaultDrawingElement> {levelcut};
						}
						else
						{
							DefaultDrawingList[(double)daluxlevel.Elevation] = new List<DefaultDrawingElement> {levelcut, daluxlevel.DefaultDrawing};
						}
					}
				}
				byte[] salt = Encoding.UTF8.GetBytes(Options.ExternalID);
				// Rows are keyed by Revit level id, so several views on one level produce a single
				// row.
				Dictionary<int, ViewModel.ListElement> levels = new Dictionary<int, ViewModel.ListElement>();
				((Dispatcher)odispatcher).Invoke((System.Windows.Forms.MethodInvoker)delegate()
				{
					List<Autodesk.Revit.DB.View> views = new List<Autodesk.Revit.DB.View>();
					// Views marked Delete are skipped; sheets contribute the view of their active
					// viewport whenever that viewport id is positive.
					if (Options.ExportViews)
					{
						foreach (PublishingOptions.SheetSelectionObject so in Options.Views.Where(x=>x.Operation != PublishingOptions.SheetSelectionObject.UpdateOperation.Delete))
						{
							views.Add(Options.Document.GetElement(new ElementId(so.ViewID)) as Autodesk.Revit.DB.View);
						}
					}
					if (Options.ExportSheets)
					{
						foreach (PublishingOptions.SheetSelectionObject so in Options.Sheets)
						{
							if (so.ActiveViewPortID != null && so.ActiveViewPortID.Value > 0)
							{
								Viewport vp = Options.Document.GetElement(new ElementId((int)so.ActiveViewPortID)) as Viewport;
								views.Add(Options.Document.GetElement(vp.ViewId) as Autodesk.Revit.DB.View);
							}
						}
					}
					foreach (Autodesk.Revit.DB.View v in views)
					{
						if(v is ViewPlan && Options.IsRevitFM)
						{
							// Elevations are rounded to 3 decimals in metres so keys from the
							// model match keys from the server, e.g. 3.00049 m and 3.0004 m both
							// become 3.0; like the rows' elevations they include the shared origin.
							var planElevation = Math.Round(MathUtils.ToMeter(v.GenLevel.ProjectElevation) + Options.SharedOrigin.Y,3);
							if(DefaultDrawingList.ContainsKey(Math.Round(planElevation, 3)) == false)
							{
								DefaultDrawingList[planElevation] = new List<DefaultDrawingElement>{ levelcut };
							}
							// Every list whose key lies within 2 mm of the plan's elevation gets
							// this view as a drawing choice, unless an entry with the same hashed
							// ID is already there; e.g. a plan at 3.0 m joins the lists keyed 3.0
							// and 3.0015. Only the lists are modified, not the dictionary, so the
							// enumeration stays valid.
							foreach (var item in DefaultDrawingList)
							{
								if (HasMinimalDifference(item.Key, planElevation, 0.002) &&
								    !item.Value.Any(d => d.DefaultDrawingExternalID == DocumentHelper.HashGuid(v.UniqueId, salt)))
								{
									DefaultDrawingList[item.Key].Add(new DefaultDrawingElement
									{
										DefaultDrawingExternalID = DocumentHelper.HashGuid(v.UniqueId, salt),
										DefaultDrawingName = v.Name
									});
								}
							}
						}

						// Filter and adding levels from views
						if (v.GenLevel != null && !levels.TryGetValue(v.GenLevel.Id.IntegerValue, out var row))
						{
							// A new row starts unmatched (index -1) with an empty drawing list and
							// the Revit level name as the proposed new name, and receives its own
							// list of all server levels.
							row = new ViewModel.ListElement
							{
								LevelElementID = v.GenLevel.Id.IntegerValue,
								CalbedexLevelIndex = -1,
								CalbedexLevelList = new List<ViewModel.ListElement.CalbedexLevelElement>(),
								DefaultDrawingIndex = -1,
								DefaultDrawingList = new List<DefaultDrawingElement>(),
								Elevation = MathUtils.ToMeter(v.GenLevel.ProjectElevation) + Options.SharedOrigin.Y,
								Name = v.GenLevel.Name,
								NewLevelText = v.GenLevel.Name
							};
							row.CalbedexLevelList.AddRange(daluxlist);
							row.RevitLevel = row.Name + " [" + row.Elevation.ToString("0.##", CultureInfo.InvariantCulture) + "m]";
							levels.Add(row.LevelElementID, row);
						}
					} //END FOREACH VIEW

					// Populate CalbedexLevelList for each ListElement
					foreach (ViewModel.ListElement row in levels.Values.OrderBy(x => x.Elevation))
					{
						// Find the external ID mapped to the current Level elevation
						double mindiff = 0.01;
						string foundID = null;
						// The elevation mapping closest to the row, strictly under 10 mm away,
						// supplies foundID; e.g. for a row at 3.0, mappings at 3.004 and 2.998
						// choose 2.998.
						foreach (KeyValuePair<double, string> kv in dict)
						{ 	if (Math.Abs(kv.Key - row.Elevation) < mindiff)
							{ 	mindiff = Math.Abs(kv.Key - row.Elevation);
								foundID = kv.Value;
							}
						}
						// Initialize
						int minIndex = -1;
						double minDiff = 0.2;
						// One pass over the server levels: the nearest strictly within 0.2 m
						// becomes minIndex, while a level whose ExternalID equals foundID sets
						// CalbedexLevelIndex directly, which takes precedence over minIndex below.
						// A row at 3.05 with server levels at 0.0 and 3.0 gets index 1 unless a
						// mapping names another level.
						for(int i=0; i < existing.Length; i++)
						{ double diff = Math.Abs(existing[i].Elevation.Value - row.Elevation);
							if (diff < minDiff)
							{ minIndex = i;
								minDiff = diff;
							}
							if(existing[i].ExternalID == foundID)
							{ 	row.CalbedexLevelIndex = i;
							}
						}
						if (minIndex >= 0)
						{   // Update CalbedexLevelIndex
							if(row.CalbedexLevelIndex < 0)
							{ 	row.CalbedexLevelIndex = minIndex;
							}
							// Valid because every row's CalbedexLevelList was copied from
							// daluxlist in the same order as existing, so indices into existing
							// index this list too.
							var daluxlevel		= row.CalbedexLevelList[row.CalbedexLevelIndex];
							if (Options.IsRevitFM)
							{
								// Keyed by the server level's unrounded elevation, added above for
								// each server level in FM mode. The last drawing whose ExternalID
								// equals the level's default is selected, otherwise index 0.
								row.DefaultDrawingList	= DefaultDrawingList[(double)daluxlevel.Elevation];
								row.LevelUserType		= daluxlevel.LevelUserType;
								string ddeid			= row.CalbedexLevelList[row.CalbedexLevelIndex].DefaultDrawing.DefaultDrawingExternalID;
								for (int i = 0; i < row.DefaultDrawingList.Count; i++)
								{
									if (row.DefaultDrawingList[i].DefaultDrawingExternalID == ddeid)
									{
										row.DefaultDrawingIndex = i;
									}
								}
								row.DefaultDrawingIndex = row.DefaultDrawingIndex < 0 ? 0: row.DefaultDrawingIndex;
							}
						}
						else
						{
							// With no server level nearby, a "<create new>" entry with a null
							// ExternalID is appended; a null ExternalID is what makes the new-name
							// text box visible and sends a null CalbedexExternalID on commit.
							row.CalbedexLevelList.Add(new ViewModel.ListElement.CalbedexLevelElement { Name = "<create new>", ExternalID = null, Elevation = null, LevelUserType = LevelUserTypeEnum.Unknown});
							// An index set by a mapping match is kept even with no server level
							// nearby; otherwise the appended entry is selected.
							if(row.CalbedexLevelIndex < 0)
								row.CalbedexLevelIndex = row.CalbedexLevelList.Count - 1;
							if (Options.IsRevitFM)
							{
								// Rounded like the plan-view keys, so a plan view on this level
								// supplies the drawing list; otherwise the list under -1 is used.
								double lvl = Math.Round(row.Elevation,3);
								if(DefaultDrawingList.ContainsKey(lvl))
								{
									row.DefaultDrawingList = DefaultDrawingList[lvl];
								}
								else
								{
									row.DefaultDrawingList = DefaultDrawingList[-1];
								}
								row.LevelUserType       = LevelUserTypeEnum.Unknown;
								row.DefaultDrawingIndex = 0;
							}
						}
						row.CalbedexLevelText = row.CalbedexLevelList[row.CalbedexLevelIndex].Name;
					}
					// Assigned inside the dispatcher call so the grid's binding sees the new
					// collection on the UI thread; rows appear lowest elevation first.
					List = new ObservableItemCollection<ViewModel.ListElement>(levels.Values.OrderBy(x => x.Elevation).ToList());
				});

				// Runs after Invoke has returned, so List is in place before ReadyChanged is
				// posted.
				NextEnabled = true;
				
			}
			
			/// <summary>
			/// Created along with the ViewModel, capturing the constructing thread's
			/// SynchronizationContext, which NextEnabled posts ReadyChanged to.
			/// </summary>
			private AsyncOperation _asyncOperation = AsyncOperationManager.CreateOperation(null);
		}
	}
}

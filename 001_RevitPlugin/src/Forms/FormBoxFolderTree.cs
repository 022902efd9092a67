using RevitPlugin.Box;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RevitPlugin.Forms
{
	public partial class FormBoxFolderTree : Window
	{
		public BoxCADFolder SelecteFolderItem { get; set; }

		public FormBoxFolderTree(List<BoxCADFolder> folders)
		{
			InitializeComponent();
			if (folders == null)
			{
				treeView.Items.Clear();
				treeView.Items.Add("No folders available");
			}
			else
			{
				FillFoldersTreeview(treeView, folders);
			}
		}

		/// <summary>
		/// Adds each root folder (no ParentID) with its whole subtree expanded.
		/// </summary>
		public static void FillFoldersTreeview(ItemsControl treeView, List<BoxCADFolder> folders)
		{
			foreach (BoxCADFolder folder in folders)
			{
				if (folder.ParentID == null)
				{
					TreeViewItem item = new TreeViewItem();
					item.Header = folder.Name;
					item.Tag = folder;
					FillFolderNodes(item, folders);
					treeView.Items.Add(item);
					item.ExpandSubtree();
				}
			}
		}

		/// <summary>
		/// Scans the whole list for each node, so a folder's children keep their list order.
		/// </summary>
		public static void FillFolderNodes(TreeViewItem nitem, List<BoxCADFolder> folders)
		{
			var parentFolder = ((BoxCADFolder)nitem.Tag);
			foreach (BoxCADFolder folder in folders)
			{
				if (folder.ParentID == parentFolder.ID)
				{
					TreeViewItem inititem = new TreeViewItem();
					inititem.Header = folder.Name;
					inititem.Tag = folder;
					FillFolderNodes(inititem, folders);
					nitem.Items.Add(inititem);
				}
			}
		}

		private void Okay_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			SelecteFolderItem = (treeView.SelectedItem as TreeViewItem)?.Tag as BoxCADFolder;
			DialogResult = true;
			Close();
		}

		private void treeView_PreviewMouseDown(Object sender, MouseButtonEventArgs e)
		{
			TreeViewItem treeViewItem = sender as TreeViewItem;
			// The first click on an item without focus only focuses it and the click goes no
			// further.
			if (!treeViewItem.IsKeyboardFocusWithin)
			{
				e.Handled = true;
				treeViewItem.Focus();
			}
		}

		private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}

		public string GetSelectedFolderPath()
		{
			return GetSelectedFolderPathRecursive(treeView.SelectedItem as TreeViewItem);
		}

		/// <summary>
		/// Builds the path from the tree root down, with a leading "\", for example "\Root\Sub". No
		/// selection gives "".
		/// </summary>
		private string GetSelectedFolderPathRecursive(TreeViewItem child)
		{
			if (child == null || child.Header == null)
				return "";
			else
				return GetSelectedFolderPathRecursive(child.Parent as TreeViewItem) + "\\" + child.Header;
		}

    }
}

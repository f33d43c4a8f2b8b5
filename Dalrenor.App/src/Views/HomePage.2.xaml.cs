/*
 * Runs the start page: it lists recent projects from the app session, filters and sorts them for
 * the grid, and opens or creates projects before handing off to the editor. On arrival it
 * subscribes to session and update events, shows the update card, and goes straight to the editor
 * if a session is already open. _allProjects holds the full list and ApplyFilterAndSort rebuilds
 * the visible view from it and the search and sort controls. The opening routes (grid, context
 * menu, picker, drag-and-drop, new-project dialog) end in AppSession.Current.Open or CreateNew
 * followed by NavigateToEditor. Failures go to the StatusBar InfoBar.
 */
#nullable enable

using System.Collections.Generic;

using System.Linq;

using System.Threading.Tasks;

using Microsoft.UI.Xaml;

using Microsoft.UI.Xaml.Controls;

using Microsoft.UI.Xaml.Navigation;

using Dalrenor.App.Services;

using Dalrenor.App.Theme;

using Dalrenor.App.ViewModels;

using Dalrenor.Core.Project;



namespace Dalrenor.App.Views

{

	// Start screen: Open Project / New Project and the R3 Projects grid

	// (search + sort) reading AppSession.Current.LoadRecentProjects().

	public sealed partial class HomePage

		: Page

	{

		/// <summary>
		/// Becomes true only after InitializeComponent returns, so ApplyFilterAndSort does nothing
		/// if a search or sort handler fires while the controls are still being built.
		/// </summary>
		private bool _treeReady;

		/// <summary>
		/// The full, unfiltered list, replaced as a whole on each successful reload;
		/// ApplyFilterAndSort reads it but never changes it.
		/// </summary>
		private List<ProjectItemViewModel> _allProjects = new();



		public HomePage()

		{

			InitializeComponent();

			_treeReady = true;

		}



		protected override void OnNavigatedTo( NavigationEventArgs e )

		{

			base.OnNavigatedTo( e );

			// These subscriptions go to app-wide singletons and are removed in OnNavigatedFrom;
			// without that pairing the services would keep calling into a page that is no longer
			// shown.
			AppSession.Current.SessionChanged += OnAppSessionChanged;

			AppUpdateService.Current.Changed += OnAppUpdateChanged;

			// Applied before the check starts so the card shows the last known result at once; a
			// newer result arrives later through the Changed event.
			ApplyUpdateSidebar( AppUpdateService.Current.LastResult );

			_ = AppUpdateService.Current.CheckIfStaleAsync();

			// A session that is still open skips the project list and returns to the editor.
			if ( AppSession.Current.Session is not null )

			{

				NavigateToEditor();

				return;

			}

			ReloadProjects();

		}



		protected override void OnNavigatedFrom( NavigationEventArgs e )

		{

			base.OnNavigatedFrom( e );

			AppSession.Current.SessionChanged -= OnAppSessionChanged;

			AppUpdateService.Current.Changed -= OnAppUpdateChanged;

		}



		private void OnAppSessionChanged( object? sender, System.EventArgs e )

		{

			// Queued onto this page's dispatcher because the handler touches UI elements and
			// Frame, and the event may be raised from another thread.
			DispatcherQueue.TryEnqueue( () =>

			{

				if ( AppSession.Current.Session is not null )

				{

					NavigateToEditor();

					return;

				}

				ReloadProjects();

			} );

		}



		private void OnAppUpdateChanged( object? sender, System.EventArgs e )

		{

			DispatcherQueue.TryEnqueue( () =>

				ApplyUpdateSidebar( AppUpdateService.Current.LastResult )

			);

		}



		/// <summary>
		/// If loading throws, _allProjects keeps its previous contents, the grid is not refreshed,
		/// and only the error bar changes.
		/// </summary>
		private void ReloadProjects()

		{

			try

			{

				_allProjects = AppSession.Current

					.LoadRecentProjects()

					.Select( e => new ProjectItemViewModel( e ) )

					.ToList();

			}

			catch ( System.Exception ex )

			{

				ShowError( "Could not load projects", ex.Message );

				return;

			}



			ApplyFilterAndSort();

		}



		private void ApplyFilterAndSort()

		{

			if ( !_treeReady || ProjectsGrid is null )

			{

				return;

			}



			// The query is trimmed, so "  clip " searches for "clip"; a query of only spaces
			// counts as empty and filters nothing.
			var query = SearchBox?.Text?.Trim() ?? "";

			IEnumerable<ProjectItemViewModel> items = _allProjects;



			if ( query.Length > 0 )

			{

				// Case-insensitive substring match on either name or path, so "CLIP" matches a
				// project whose folder path contains "clip".
				items = items.Where( i =>

					i.Name.Contains( query, System.StringComparison.OrdinalIgnoreCase )

					|| i.Path.Contains( query, System.StringComparison.OrdinalIgnoreCase )

				);

			}



			// No selection, or an item without a string tag, falls back to "opened"; any tag other
			// than "name" or "duration" also sorts by most recently opened.
			var sortTag = (SortBox?.SelectedItem as ComboBoxItem)?.Tag as string ?? "opened";

			items = sortTag switch

			{

				"name" => items.OrderBy( i => i.Name, System.StringComparer.OrdinalIgnoreCase ),

				"duration" => items

					.OrderByDescending( i => i.DurationSeconds )

					.ThenBy( i => i.Name, System.StringComparer.OrdinalIgnoreCase ),

				_ => items.OrderByDescending( i => i.LastOpened ),

			};



			var filtered = items.ToList();

			ProjectsGrid.ItemsSource = filtered;



			// Empty is judged on the full list and no-results on the filtered one: 5 projects with
			// a query matching 0 show NoResultsState and "Projects · 0", while 0 projects show
			// EmptyState and hide the search row and New button.
			var isEmpty = _allProjects.Count == 0;

			var noResults = !isEmpty && filtered.Count == 0;



			EmptyState.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;

			NoResultsState.Visibility = noResults ? Visibility.Visible : Visibility.Collapsed;

			ProjectsGrid.Visibility = filtered.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

			if ( NoResultsBody is not null && noResults )

			{

				NoResultsBody.Text = $"Nothing in your project list matches \u201c{query}\u201d.";

			}



			NewProjectButton.Visibility = isEmpty ? Visibility.Collapsed : Visibility.Visible;

			SearchSortRow.Visibility = isEmpty ? Visibility.Collapsed : Visibility.Visible;



			ProjectsHeading.Text = isEmpty ? "Projects" : $"Projects · {filtered.Count}";

		}



		private void HomeRoot_SizeChanged( object sender, SizeChangedEventArgs e )

		{

			if ( HomeContent is not null )

			{

				// Widths below 1100 use the compact padding, so 1099.5 is compact and 1100 is not.
				HomeContent.Padding = e.NewSize.Width < 1100d

					? AppTheme.Padding.R3PageCompact

					: AppTheme.Padding.R3Page;

			}

		}



		/// <summary>
		/// Lets code outside the page open the settings dialog through the same path as the
		/// settings button, including the update recheck after a save.
		/// </summary>
		public void OpenSettings()

		{

			Settings_Click( this, new RoutedEventArgs() );

		}



		private void SearchBox_TextChanged( object sender, TextChangedEventArgs e )

		{

			ApplyFilterAndSort();

		}



		private void SortBox_SelectionChanged( object sender, SelectionChangedEventArgs e )

		{

			ApplyFilterAndSort();

		}



		private void ClearSearch_Click( object sender, RoutedEventArgs e )

		{

			SearchBox.Text = "";

			ApplyFilterAndSort();

		}



		private void HomeRoot_DragOver( object sender, DragEventArgs e )

		{

			// Any drag with storage items is accepted as a link; whether it holds a folder is
			// checked only on drop.
			e.AcceptedOperation = HasDroppedPackageAsync( e )

				? global::Windows.ApplicationModel.DataTransfer.DataPackageOperation.Link

				: global::Windows.ApplicationModel.DataTransfer.DataPackageOperation.None;

			e.Handled = true;

		}



		private static bool HasDroppedPackageAsync( DragEventArgs e )

		{

			try

			{

				// If reading the drag data throws, the drag is refused rather than letting the
				// exception escape the drag handler.
				return e.DataView.Contains(

					global::Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems );

			}

			catch

			{

				return false;

			}

		}



		/// <summary>
		/// async void, so every failure is caught here; only the first dropped folder is opened and
		/// dropped files are ignored.
		/// </summary>
		private async void HomeRoot_DropAsync( object sender, DragEventArgs e )

		{

			try

			{

				var items = await e.DataView.GetStorageItemsAsync();

				var folder = items.OfType<global::Windows.Storage.StorageFolder>().FirstOrDefault();

				if ( folder is null )

				{

					ShowError(

						"Drop a project to open it",

						"Drop a .dalrenor or .palmier package folder onto Home." );

					return;

				}



				OpenPackageFolder( folder.Path );

			}

			catch ( System.Exception ex )

			{

				ShowError( "Could not open the dropped item", ex.Message );

			}

		}



		private void OpenPackageFolder( string folderPath )

		{

			try

			{

				// If Open throws, NavigateToEditor is skipped and the page stays on Home with the
				// error shown.
				AppSession.Current.Open( folderPath );

				NavigateToEditor();

			}

			catch ( System.Exception ex )

			{

				ShowError( "Could not open project", ex.Message );

			}

		}



		private async void NewProject_Click( object sender, RoutedEventArgs e )

		{

			// Both New Project buttons share this flow; ConfigureAwait(true) keeps the
			// continuation on the UI thread, which the dialog and navigation need.
			await CreateProjectInteractiveAsync().ConfigureAwait( true );

		}



		private async void EmptyNew_Click( object sender, RoutedEventArgs e )

		{

			await CreateProjectInteractiveAsync().ConfigureAwait( true );

		}



		private async void OpenProject_Click( object sender, RoutedEventArgs e )

		{

			await OpenProjectPickerAsync().ConfigureAwait( true );

		}



		private async void Settings_Click( object sender, RoutedEventArgs e )

		{

			var saved = await SettingsDialog.ShowAsync( XamlRoot ).ConfigureAwait( true );

			// The update check reruns only after settings are saved; cancelling leaves the update
			// state alone.
			if ( !saved )

			{

				return;

			}



			_ = AppUpdateService.Current.CheckAsync( manual: true );

		}



		private async void UpdateSidebar_Click( object sender, RoutedEventArgs e )

		{

			await AppUpdateService.Current.PromptInstallAsync( XamlRoot ).ConfigureAwait( true );

		}



		private void UpdateSidebar_PointerEntered( object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e )

		{

			// Hover swaps the card brush; ApplyUpdateSidebar resets it to the raised brush on
			// every update so no hover tint is left behind.
			UpdateSidebarCard.Background = AppTheme.Background.ProminentBrush;

		}



		private void UpdateSidebar_PointerExited( object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e )

		{

			UpdateSidebarCard.Background = AppTheme.Background.RaisedBrush;

		}



		private void ApplyUpdateSidebar( Dalrenor.Core.Updates.UpdateCheckResult? result )

		{

			// Visible only when there is a result and its kind is UpdateAvailable; past the early
			// return the pattern match guarantees result is non-null.
			var visible = result is { Kind: Dalrenor.Core.Updates.UpdateCheckKind.UpdateAvailable };

			UpdateSidebarCard.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

			UpdateSidebarCard.Background = AppTheme.Background.RaisedBrush;

			if ( !visible )

			{

				return;

			}



			// A blank feed version falls back to generic text instead of showing "Version " with
			// nothing after it.
			UpdateSidebarVersion.Text = string.IsNullOrWhiteSpace( result!.FeedVersion )

				? "New version available"

				: $"Version {result.FeedVersion}";

			// When the service installs packages, the tooltip prefers the result's message and
			// otherwise invites a click; if it does not, the service formats the status text.
			var tooltip = AppUpdateService.InstallsPackages

				? (string.IsNullOrWhiteSpace( result.Message ) ? "Click to install update" : result.Message)

				: AppUpdateService.FormatStatus( result );

			ToolTipService.SetToolTip( UpdateSidebarCard, tooltip );

			global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(

				UpdateSidebarCard,

				AppUpdateService.InstallsPackages

					? $"Click to install update {result.FeedVersion}"

					: Dalrenor.Core.Updates.UpdateOffer.Name( result, AppUpdateService.Delivery ) );

		}



		private void ProjectsGrid_ItemClick( object sender, ItemClickEventArgs e )

		{

			if ( e.ClickedItem is ProjectItemViewModel item )

			{

				TryOpen( item );

			}

		}



		private void OpenMenu_Click( object sender, RoutedEventArgs e )

		{

			// The context menu items carry their project view model in Tag; clicks from any other
			// sender are ignored.
			if ( sender is MenuFlyoutItem { Tag: ProjectItemViewModel item } )

			{

				TryOpen( item );

			}

		}



		private void RevealMenu_Click( object sender, RoutedEventArgs e )

		{

			if ( sender is MenuFlyoutItem { Tag: ProjectItemViewModel item } )

			{

				AppSession.RevealInExplorer( item.Path );

			}

		}



		private void RemoveMenu_Click( object sender, RoutedEventArgs e )

		{

			if ( sender is not MenuFlyoutItem { Tag: ProjectItemViewModel item } )

			{

				return;

			}



			try

			{

				// The list is reloaded after removal so the grid, count and empty states match the
				// registry.
				AppSession.Current.RemoveFromRegistry( item.Path );

				ReloadProjects();

			}

			catch ( System.Exception ex )

			{

				ShowError( "Could not remove project", ex.Message );

			}

		}



		private async Task CreateProjectInteractiveAsync()

		{

			var request = await NewProjectDialog

				.ShowAsync( XamlRoot, "Untitled Project" )

				.ConfigureAwait( true );

			// A null request means the dialog was dismissed, and nothing is created.
			if ( request is null )

			{

				return;

			}



			try

			{

				AppSession.Current.CreateNew( request.Name, request.Fps, request.Width, request.Height );

				NavigateToEditor();

			}

			catch ( System.Exception ex )

			{

				ShowError( "Could not create project", ex.Message );

			}

		}



		private async Task OpenProjectPickerAsync()

		{

			try

			{

				// A desktop WinUI picker needs the owning window handle; a missing main window
				// throws here and ends up in the error bar like any other failure.
				var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(

					App.MainAppWindow ?? throw new System.InvalidOperationException( "Main window not ready." ) );



				var picker = new global::Windows.Storage.Pickers.FolderPicker();

				WinRT.Interop.InitializeWithWindow.Initialize( picker, hwnd );

				picker.SuggestedStartLocation = global::Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary;

				picker.FileTypeFilter.Add( "*" );

				picker.CommitButtonText = "Open Project";



				var folder = await picker.PickSingleFolderAsync();

				// A null folder means the user cancelled the picker.
				if ( folder is null )

				{

					return;

				}



				AppSession.Current.Open( folder.Path );

				NavigateToEditor();

			}

			catch ( System.Exception ex )

			{

				ShowError( "Could not open project", ex.Message );

			}

		}



		private void TryOpen( ProjectItemViewModel item )

		{

			try

			{

				// An inaccessible entry opens the missing-project dialog without awaiting it, so
				// this try covers only the direct Open path.
				if ( !item.IsAccessible )

				{

					_ = ShowMissingProjectAsync( item );

					return;

				}



				AppSession.Current.Open( item.Path );

				NavigateToEditor();

			}

			catch ( System.Exception ex )

			{

				ShowError( "Could not open project", ex.Message );

			}

		}



		/// <summary>
		/// Locate opens a plain folder picker that is not tied to this entry, so the old entry
		/// stays in the list unless removed; Keep, the close button, does nothing.
		/// </summary>
		private async Task ShowMissingProjectAsync( ProjectItemViewModel item )

		{

			var dialog = AppDialog.Create( XamlRoot );

			dialog.Title = "Project missing";

			dialog.Content = new TextBlock

			{

				Text = $"\u201c{item.Name}\u201d is no longer at:\n{item.Path}\n\nLocate the moved package, remove it from the list, or keep the entry.",

				TextWrapping = TextWrapping.WrapWholeWords,

			};

			dialog.PrimaryButtonText = "Locate\u2026";

			dialog.SecondaryButtonText = "Remove from list";

			dialog.CloseButtonText = "Keep";



			var result = await dialog.ShowAsync().AsTask().ConfigureAwait( true );

			if ( result == ContentDialogResult.Primary )

			{

				await OpenProjectPickerAsync().ConfigureAwait( true );

				return;

			}



			if ( result == ContentDialogResult.Secondary )

			{

				try

				{

					AppSession.Current.RemoveFromRegistry( item.Path );

					ReloadProjects();

				}

				catch ( System.Exception ex )

				{

					ShowError( "Could not remove project", ex.Message );

				}

			}

		}



		private void NavigateToEditor()

		{

			// Without a hosting Frame the call does nothing and the page stays where it is.
			if ( Frame is null )

			{

				return;

			}



			Frame.Navigate( typeof( Editor.EditorPage ) );

		}



		private void ShowError( string title, string message )

		{

			// There is a single error bar, so each call replaces the previous title and message.
			StatusBar.Title = title;

			StatusBar.Message = message;

			StatusBar.Severity = InfoBarSeverity.Error;

			StatusBar.IsOpen = true;

		}

	}

}

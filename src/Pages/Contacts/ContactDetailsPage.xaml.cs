/*
 * Shows one contact's details in a list bound to a ContactDetailsViewModel built from the folder
 * and contact passed to the constructor, and reacts to the view model's events. When details start
 * loading, the page refreshes the contact list view that opened it. When loading finishes, it
 * re-adds the detail list to its layout. When an update finishes, it either shows the error text
 * or pops the page. An Edit toolbar item is shown only while the view model is neither busy nor
 * pull-refreshing, and it opens EditContactPage only when the contact's rights allow editing.
 */
using QuabeRia.Apps.Common.Models.Data;
using QuabeRia.Apps.Common.Pages;
using QuabeRia.Apps.Common.Pages.Base;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuabeRia.Apps.Common.ViewModel;
using System;
using QuabeRia.Apps.Common.Views.Base;
using QuabeRia.Apps.Common.Models;

namespace QuabeRia.Apps.Common.Pages.Contacts
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ContactDetailsPage : ContactDetailsPageXaml
	{
		/// <summary>
		/// Folder that holds the contact; the edit page receives it and the permission message uses
		/// its Name.
		/// </summary>
		private Folder _folder = null;
		/// <summary>
		/// Contact list that opened this page, possibly null; it is refreshed when details start
		/// loading and after a delete.
		/// </summary>
		private ContactListView _contactListView = null;
		public ContactDetails ContactDetails
		{
			get
			{
				return this.ViewModel.ContactDetails;
			}
		}
		private ToolbarItem _editItemToolbar;
		public ContactDetailsPage(Folder folder, ContactDetails contactDetails, ContactListView contactListView)
		{
			InitializeComponent();
			BindingContext = new ContactDetailsViewModel(folder, contactDetails);
			_folder = folder;
			_contactListView = contactListView;

			// On iOS this page hides its navigation bar when the app's current page has none.
			if (Device.RuntimePlatform == Device.iOS && !NavigationPage.GetHasNavigationBar(App.CurrentPage))
			{
				NavigationPage.SetHasNavigationBar(this, false);
			}

			// Created once; UpdateToolbarItems adds or removes this same instance instead of
			// making new ones.
			_editItemToolbar = new ToolbarItem { Text = "Edit", Command = new Command(editItemClicked) };

			this.ViewModel.ExecuteLoadDetailsStartedEvent += ViewModel_ExecuteLoadDetailsStartedEvent;
			this.ViewModel.ExecuteLoadDetailsFinishedEvent += ViewModel_ExecuteLoadDetailsFinishedEvent;
			this.ViewModel.ContactUpdatedFinisedEvent += ViewModel_ContactUpdatedFinisedEvent;

			listView.IsPullToRefreshEnabled = true;
			// The pull gesture calls RefreshData(true), while the public RefreshData below calls
			// the view model's overload with no arguments.
			listView.RefreshCommand = new Command(() =>
			{
				if (ViewModel != null)
				{
					ViewModel.RefreshData(true);
				}
			});
			UpdateToolbarItems();
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			// Show Navigation Bar
			if (Device.RuntimePlatform == Device.Android)
			{
				NavigationPage.SetHasNavigationBar(this, true);
			}
		}

		public ContactListView ContactListView
		{
			get => _contactListView;
		}

		public void RefreshData()
		{
			if (ViewModel != null)
			{
				//scroll to top before ViewModel.RefreshData
				if (ViewModel.ContactDetailsList != null && ViewModel.ContactDetailsList.Count > 0)
				{
					// Scrolls to the first row without animation, on the main thread, before the
					// data is reloaded.
					Device.BeginInvokeOnMainThread(() =>
					{
						listView.ScrollTo(ViewModel.ContactDetailsList[0], ScrollToPosition.Start, false);
					});
				}
				this.ViewModel.RefreshData();
			}
		}

		private void ViewModel_ExecuteLoadDetailsFinishedEvent(object sender, EventArgs e)
		{
			UpdateToolbarItems();
			// Removes listView and adds it back, so after every load it sits as the last child of
			// layoutContent.
			layoutContent.Children.Remove(listView);
			layoutContent.Children.Add(listView);
		}

		private void ViewModel_ExecuteLoadDetailsStartedEvent(object sender, EventArgs e)
		{
			UpdateToolbarItems();

			if (this.ContactListView != null)
			{
				this.ContactListView.RefreshData();
			}
		}

		private void ViewModel_ContactUpdatedFinisedEvent(object sender, EventArgs e)
		{
			// A non-empty Response on the DataEventArgs is the error text; otherwise the update is
			// treated as a success.
			var dataEvent = e as DataEventArgs;
			var error = dataEvent?.Response;
			if (!string.IsNullOrEmpty(error))
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					CurrentApp.MainPage.DisplayAlert("Error!", error, "OK");
				});
			}
			else
			{
				Device.BeginInvokeOnMainThread(async () =>
				{
					bool isAnimated = true;
					// Only "delete" changes the flow: the contact list is refreshed and the pop is
					// not animated; any other action pops with animation.
					switch (dataEvent.ActionName)
					{ 
						case "delete":
							isAnimated = false;
							if ((this.ContactListView != null))
							{
								this.ContactListView.RefreshData();
							}
							break;
					}
					await CurrentApp.PopAsync(isAnimated);
				});
			}
		}

		private void UpdateToolbarItems()
		{
			if (this.ViewModel != null && _editItemToolbar != null)
			{
				//set toolbar items for edit
				if (this.ViewModel.IsBusy || this.ViewModel.IsPullToRefresh)
				{
					// The Edit item is hidden during a load or pull-to-refresh, so editing cannot
					// start mid-load.
					ToolbarItems.Remove(_editItemToolbar);
				}
				else
				{
					ToolbarItems.Add(_editItemToolbar);
				}
			}
		}

		private async void editItemClicked()
		{
			// Taps are ignored while the view model is busy or when the folder or contact is
			// missing.
			if (_folder != null && ContactDetails != null && !this.ViewModel.IsBusy)
			{
				// A missing rights object is treated the same as CanEdit being false.
				if (ContactDetails.ContactEffectiveRights == null || !ContactDetails.ContactEffectiveRights.CanEdit)
				{
					Device.BeginInvokeOnMainThread(() =>
					{
						CurrentApp.MainPage.DisplayAlert("Information!", "You don't have permissions to edit items in \"" + _folder.Name + "\" folder!", "OK");
					});
				}
				else
				{
					await CurrentApp.PushAsync(new EditContactPage(this._folder, this.ContactDetails, this, null), true);
				}
			}
		}
	}

	/// <summary>
	/// Closes the generic base over ContactDetailsViewModel so the XAML partial class can derive
	/// from a non-generic type.
	/// </summary>
	public abstract class ContactDetailsPageXaml : ModelBoundContentPage<ContactDetailsViewModel> { };
}

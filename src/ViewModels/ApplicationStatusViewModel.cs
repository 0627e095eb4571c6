using ApplicationOptimization.Models;
using ApplicationOptimization.Models.Interfaces;
using System;
using System.ComponentModel;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using ApplicationOptimization.ViewModels.Common;
using Serilog;
using Microsoft.Extensions.Logging;

namespace ApplicationOptimization.ViewModels
{
	/// <summary>
	/// Row for one application; Selected is the committed setting, Enabled the displayed state, and
	/// writes go through the shared data-modification section.
	/// </summary>
	public class ApplicationStatusViewModel : INotifyPropertyChanged
	{
		IUserActionModel _userActions;
		IUserMessagingModel _userMessaging;

		SpecialSection _dataModificationSection;

		public ApplicationStatusViewModel(string applicationKey, string displayName, bool selected, bool enabled, IUserActionModel userAction, IUserMessagingModel userMessage, SpecialSection dataModificationSection, bool isReadOnly = false)
		{
			ApplicationKey = applicationKey;
			ReadOnly = isReadOnly;

			_dataModificationSection = dataModificationSection;

			_userActions = userAction;
			_userMessaging = userMessage;

			__ApplicationName = displayName;
			__Selected = selected;
			//Ensure assumed state is consistent on startup (Actual state pulled in a background thread later)
			__Enabled = enabled && selected;
		}

		#region Properties Selected, Enabled, ApplicationName, ApplicationKey

		private string __ApplicationName;
		public string ApplicationName
		{
			get
			{ return __ApplicationName; }
			set
			{
				if (__ApplicationName != value)
				{
					__ApplicationName = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ApplicationName"));
				}
			}
		}

		public string ApplicationKey { get; private set; }

		private bool __Selected;
		/// <summary>
		/// Called by parent coordination
		/// </summary>
		public void SetSelected(bool value)
		{
			// Parent-driven change skips the restart prompt and the provider call, and forces
			// Enabled to match Selected.
			__Selected = __Enabled = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Selected"));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Enabled"));
		}

		/// <summary>
		/// User-interaction occurred
		/// </summary>
		/// <value>
		///   <c>true</c> if selected; otherwise, <c>false</c>.
		/// </value>
		public bool Selected
		{
			get
			{ return __Selected; }
			set
			{
				// Setting runs only for a real change the user confirms; declining leaves
				// __Selected untouched, so the bound control reads the old value back.
				if (__Selected != value && _userMessaging.NotifyUserAboutRequiredRestart() == SetSettingResult.Success)
				{
					// Fire-and-forget: the setter cannot await, so the result and any failure are
					// handled inside SetApplicationSettingAsync.
					SetApplicationSettingAsync(value, ApplicationSettingType.ApoEnabled).ConfigureAwait(false);
				}
			}
		}

		public async Task<SetSettingResult> SetApplicationSettingAsync(bool value, ApplicationSettingType type)
		{
			// Enabled writes equal to the current selection return Success without touching the
			// provider, the cursor or the section.
			if (type == ApplicationSettingType.ApoEnabled && value == __Selected) return SetSettingResult.Success; //Redundant, avoid possibly-expedition

			Mouse.OverrideCursor = Cursors.Wait;
			using (_dataModificationSection.Enter())
			{
				// The provider call runs off the UI thread; the continuation resumes on the UI
				// context, so cursor and property changes stay on it. A call that throws counts
				// as a failed write.
				SetSettingResult result;
				try
				{
					result = await Task.Run(() =>
					{
						return _userActions.SetApplicationSetting(ApplicationKey, type, value);
					});
				}
				catch (Exception)
				{
					result = SetSettingResult.Failure;
				}

				if (result == SetSettingResult.Success)
				{
					__Selected = value;
					Enabled = value; //"Enabled" state always matches "Selected" after setting - User input means reset to original value
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Selected"));
				}
				else
				{
					// On failure the stored selection is set to the opposite of the requested
					// value, with no Selected change notification raised.
					__Selected = !value;
					_userMessaging.NotifyUser("Error", $"Failed to set values for {this.ApplicationName}");
				}

				Mouse.OverrideCursor = null;

				return result;
			}
		}

		/// <summary>
		/// Same provider call without the restart prompt, cursor, or local state update, so
		/// detected changes are synced silently.
		/// </summary>
		public async Task<SetSettingResult> RunApplicationSettingAsync(bool value, ApplicationSettingType type)
		{
			//On page load, we take the opportunity to detect any changed settings in providers
			//If something has changed, we update our settings to 'make things consistent'
			//(We don't want this to trigger a restart)
			using (_dataModificationSection.Enter())
			{
				return await Task.Run(() =>
				{
					return _userActions.SetApplicationSetting(ApplicationKey, type, value);
				});
			}
		}

		private bool __Enabled;
		public bool Enabled
		{
			get
			{ return __Enabled; }
			set
			{
				if (__Enabled != value)
				{
					__Enabled = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Enabled"));
				}
			}
		}

		#endregion

		public event PropertyChangedEventHandler PropertyChanged;

		public bool ReadOnly { get; private set; }
	}
}

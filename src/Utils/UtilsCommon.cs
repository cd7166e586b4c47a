/*
 * Static helpers for normalising date strings, hex conversion, contact photo file names, per-user
 * storage paths, weekday enum mapping, readable durations and permission alerts. They share no
 * state apart from a lazily cached array of invalid file-name characters and a flag that keeps the
 * contact access alert from stacking.
 */
using System;
using System.IO;
using Xamarin.Forms;
using System.Security.Cryptography;
using QuabeRia.Apps.Common.PlatformServices;
using QuabeRia.Apps.Common.DI;
using QuabeRia.Apps.Common.Services.User;
using QuabeRia.Apps.Common.Models.Enums;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Appointments;
using QuabeRia.Apps.Common;

namespace QuabeRia.Apps.Common.Utils
{
	public class UtilsCommon
	{
		static char[] _invalidFileNameChars;

		public static string DateTimeReplace(string dateTimeValue)
		{
			// Example: "1-2.3" becomes "1/2/3"; null or empty gives an empty string.
			return !String.IsNullOrEmpty(dateTimeValue) ? dateTimeValue.Replace(".", "/").Replace("-", "/") : "";
		}

		static char[] GetInvalidFileNameChars()
		{
			// Lazy cache without locking; a race only repeats the lookup.
			if (_invalidFileNameChars == null)
			{
				_invalidFileNameChars = Path.GetInvalidFileNameChars();
			}
			return _invalidFileNameChars;
		}

		public static string ArrayToHexString(byte[] input)
		{
			if (input != null)
			{
				char[] chArray = new char[input.Length * 2];
				int index = 0;

				for (int i = 0; i < input.Length; i++, index++)
				{
					// High nibble first, upper-case digits: byte 0xAF gives 'A' (10-10+0x41) then
					// 'F' (15-10+0x41), and 0x09 gives "09". The loop's index++ plus ++index
					// advances two chars per byte.
					byte b = (byte)(input[i] >> 4);
					chArray[index] = (char)(b > 9 ? b - 10 + 0x41 : b + 0x30);
					b = (byte)(input[i] & 15);
					chArray[++index] = (char)(b > 9 ? b - 10 + 0x41 : b + 0x30);
				}

				return new string(chArray);
			}
			return string.Empty;
		}

		public static byte[] HexStringToByteArray(string input)
		{
			if (!string.IsNullOrWhiteSpace(input))
			{
				// Each character pair decodes one byte; an odd length makes the final Substring
				// throw, and a non-hex pair makes Convert.ToByte throw.
				int byteLen = input.Length / 2;

				byte[] bytes = new byte[byteLen];
				for (int i = 0; i < input.Length; i += 2)
				{
					int index = i / 2; //Get the index
					String byteValue = input.Substring(i, 2);
					byte val = Convert.ToByte(byteValue, 16);
					bytes[index] = val;
				}

				return bytes;
			}

			return new byte[] { };
		}

		public static string DefineContactFileName(ContactDetails contactDetails)
		{
			try
			{
				if (contactDetails == null)
					return "";

				var fileName = "photo_";

				if (!String.IsNullOrEmpty(contactDetails.DisplayName))
				{
					fileName += contactDetails.DisplayName.Replace(" ", "");
				}

				if (!String.IsNullOrEmpty(contactDetails.Email1))
				{
					fileName = fileName + "_" + contactDetails.Email1;
				}

				var invalidFileNameChars = GetInvalidFileNameChars();

				var invalidCharIndex = fileName.IndexOfAny(invalidFileNameChars);
				var repeats = 0;
				while (invalidCharIndex >= 0)
				{
					// Remove(index) keeps only the text before the first invalid character, so
					// "photo_AB/C_x" becomes "photo_AB" and then "photo_AB.png".
					fileName = fileName.Remove(invalidCharIndex);
					invalidCharIndex = fileName.IndexOfAny(invalidFileNameChars);
					repeats++;
					if (repeats > 3)
					{
						break;
					}
				}

				fileName += ".png";

				return fileName;
			}
			catch (Exception ex)
			{
				// Any exception yields an empty name after logging.
				Log.Error(ex);

				return "";
			}
		}

		[Obsolete]
		public static string GetUserDirectoryPath()
		{
			return GetUserDirectoryPath(DIContainer.Shared.Resolve<ICachedUserProvider>(), DIContainer.Shared.Resolve<ITokenProvider>());
		}

		public static string GetUserDirectoryPath(ICachedUserProvider userProvider, ITokenProvider tokenProvider)
		{
			User user = userProvider.GetUser();
			TokenPair tokenPair = tokenProvider.GetTokenPair();
			string profilEmail = "";
			// The user's SMTP address wins over the token's; if neither is set, the storage root
			// is returned unchanged.
			if (user != null && !string.IsNullOrEmpty(user.Smtp))
			{
				profilEmail = user.Smtp;
			}
			else if (tokenPair != null && !string.IsNullOrEmpty(tokenPair.SmtpUser))
			{
				profilEmail = tokenPair.SmtpUser;
			}
			IFileStorageService fileStorageService = DIContainer.Shared.Resolve<IFileStorageService>();
			string folderStorage = fileStorageService.GetFolderStorage();
			return Path.Combine(folderStorage, profilEmail);
		}

		public static DayOfTheWeek GetDayOfTheWeek(DayOfWeek dayOfWeek)
		{
			// Maps each day by name; any value outside the seven days falls back to Sunday.
			switch (dayOfWeek)
			{
				case DayOfWeek.Sunday:
					return DayOfTheWeek.Sunday;
				case DayOfWeek.Monday:
					return DayOfTheWeek.Monday;
				case DayOfWeek.Tuesday:
					return DayOfTheWeek.Tuesday;
				case DayOfWeek.Wednesday:
					return DayOfTheWeek.Wednesday;
				case DayOfWeek.Thursday:
					return DayOfTheWeek.Thursday;
				case DayOfWeek.Friday:
					return DayOfTheWeek.Friday;
				case DayOfWeek.Saturday:
					return DayOfTheWeek.Saturday;
				default:
					return DayOfTheWeek.Sunday;
			}
		}

		public static DayOfWeek GetDayOfWeek(DayOfTheWeek dayOfWeek)
		{
			// Inverse of GetDayOfTheWeek, with the same Sunday fallback.
			switch (dayOfWeek)
			{
				case DayOfTheWeek.Sunday:
					return DayOfWeek.Sunday;
				case DayOfTheWeek.Monday:
					return DayOfWeek.Monday;
				case DayOfTheWeek.Tuesday:
					return DayOfWeek.Tuesday;
				case DayOfTheWeek.Wednesday:
					return DayOfWeek.Wednesday;
				case DayOfTheWeek.Thursday:
					return DayOfWeek.Thursday;
				case DayOfTheWeek.Friday:
					return DayOfWeek.Friday;
				case DayOfTheWeek.Saturday:
					return DayOfWeek.Saturday;
				default:
					return DayOfWeek.Sunday;
			}
		}

		public static string ConvertToReadbleFormat(int minutes)
		{
			TimeSpan t = TimeSpan.FromMinutes(minutes);
			// The largest unit that fits wins: 10080 gives "1 week", 11520 gives "1.1 weeks", 2880
			// gives "2 days", 90 gives "1.5 hours". Exactly 1440 or 60 minutes fall to the smaller
			// unit, giving "24 hours" and "60 minutes".
			if (t.TotalDays >= 7)
			{
				return $"{Math.Round(t.TotalDays / 7, 1)} {(t.TotalDays > 7 ? "weeks" : "week")}";
			}
			else if (t.TotalDays > 1)
			{
				return $"{Math.Round(t.TotalDays, 1)} days";
			}
			else if (t.TotalHours > 1)
			{
				return $"{Math.Round(t.TotalHours, 1)} hours";
			}
			else
			{
				return $"{Math.Round(t.TotalMinutes, 1)} {(t.TotalMinutes > 1 ? "minutes" : "minute")}";
			}
		}

		static bool contactAccessDeniedAlertShown = false;

		public static void ShowContactAccessDeniedAlert()
		{
			Device.BeginInvokeOnMainThread(async () => {

				// Checked and set on the main thread, the flag keeps a second alert from opening
				// while one is shown; it resets after the user answers.
				if (contactAccessDeniedAlertShown)
					return;

				contactAccessDeniedAlertShown = true;

				bool shouldNavigate = await App.CurrentApp.MainPage.DisplayAlert("Warning", "To enable Native Sync, go to Settings and grant access to your Contacts first",
					"Go to Settings", "Cancel");
				if (shouldNavigate)
				{
					ISettingsHelper settingsHelper = DependencyService.Get<ISettingsHelper>(DependencyFetchTarget.GlobalInstance);
					settingsHelper.OpenAppSettings();
				}

				contactAccessDeniedAlertShown = false;
			});
		}

		public static void ShowPhotoAccessDeniedAlert()
		{
			Device.BeginInvokeOnMainThread(async () => {
				// Unlike the contact alert, repeated calls can queue several photo alerts.
				bool shouldNavigate = await App.CurrentApp.MainPage.DisplayAlert("Warning", "Please go to Settings and grant access to your Photos first",
					"Go to Settings", "Cancel");
				if (shouldNavigate)
				{
					ISettingsHelper settingsHelper = DependencyService.Get<ISettingsHelper>(DependencyFetchTarget.GlobalInstance);
					settingsHelper.OpenAppSettings();
				}
			});
		}
	}
}

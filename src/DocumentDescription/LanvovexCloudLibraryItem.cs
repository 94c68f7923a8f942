/*
 * Library entry for a book from the remote catalogue. Its metadata is copied from the book record,
 * a placeholder cover stays until SetCoverImage replaces it, and GetLoanExpirationTime turns the
 * loan end into localized remaining-time text; file save and delete only write log lines.
 */
namespace TormeRa.DocumentDescription
{
	using TormeRa.Lanvovex;
	using TormeRa.Pages;
	using TormeRa.Settings;
	using NLog;
	using System;
	using System.Windows.Media;

	public class LanvovexCloudLibraryItem : LibraryItem
	{
		private string name;
		private ImageSource coverImage;
		private string author;
		private string publisher;
		private string isbn;
		private string description;
		private DateTime addDate;
		private string originalFilename;
		private DateTime? originalTimeStamp;
		private DateTime? loanExpirationDate;

		public LanvovexBook LanvovexBook { get; set; }

		public override string Name => this.name;
		public override ImageSource CoverImage => this.coverImage;
		public override string Author => this.author;
		public override string Publisher => this.publisher;
		public override string Isbn => this.isbn;
		public override string Description => this.description;
		public override DateTime AddDate => this.addDate;
		public override string OriginalFilename => this.originalFilename;
		public override DateTime? OriginalTimestamp => this.originalTimeStamp;
		public override DateTime? LoanExpirationDate => this.loanExpirationDate;

		Logger log = NLog.LogManager.GetCurrentClassLogger();

		public LanvovexCloudLibraryItem(DocumentTypeCharacteristics characteristics) : base(characteristics)
		{
			this.addDate = DateTime.UtcNow;
			this.coverImage = AppSettings.GetBitmapFromAssets("cover_missing.png");
			// Freezing makes the WPF image unmodifiable and usable across threads.
			this.coverImage.Freeze();
		}

		public void SetCoverImage(ImageSource imgsrc)
		{
			// A null image falls back to the placeholder, and any image is frozen if it is not
			// already, as in the constructor.
			if (imgsrc == null) {
				this.coverImage = AppSettings.GetBitmapFromAssets("cover_missing.png");
            }
			else {
				this.coverImage = imgsrc;
			}

			if (!this.coverImage.IsFrozen)
			{
				this.coverImage.Freeze();
			}
		}

		/// <summary>
		/// The base receives a synthetic name made of the id and the lower-cased format, so id 42
		/// with EPUB gives 42.epub, from which the type characteristics are chosen.
		/// </summary>
		public LanvovexCloudLibraryItem(LanvovexBook book) : base(BookCharacteristics(book))
		{
			this.addDate = DateTime.UtcNow;
			this.LanvovexBook = book;
			this.name = book.title;
			this.author = book.creator;
			this.publisher = book.publisher;
			this.isbn = book.isbn;
			this.description = book.description;
			if (book.bookexpiry.HasValue)
			{
				this.loanExpirationDate = book.bookexpiry;
			}
		}

		private static string BookCharacteristics(LanvovexBook book)
		{
			return string.Format("{0}.{1}", book.id, book.format.ToLower());
		}

		public void SetInfo(string nameIn, string authorIn)
		{
			this.name = nameIn;
			this.author = authorIn;
		}

		public override string GetLoanExpirationTime(bool shortForm)
		{
			if (!LoanExpirationDate.HasValue)
			{
				return string.Empty;
			}

			// The stored expiry is converted with ToLocalTime and compared with local now.
			var dateTimeWithTimeZoneOffSet = LoanExpirationDate.Value.ToLocalTime();

			// Check if loan has expired
			if (dateTimeWithTimeZoneOffSet < DateTime.Now)
			{
				return App.GetString("ExpiredLoanText");
			}

			string resultText;

			var leftTime = dateTimeWithTimeZoneOffSet.Subtract(DateTime.Now);
			// Bands by time left: up to 30 minutes, under 120 minutes, up to 24 whole hours (5.5 h
			// shows 5), then days; 30 hours gives TotalDays 1.25, truncated to 1, so the one-day
			// text, and 50 hours shows 2 days.
			if (leftTime.TotalMinutes <= 30)
			{
				resultText = App.GetString("HalfHourLeftLoanTimeText");
			}
			else if (leftTime.TotalMinutes < 120)
			{
				resultText = App.GetString("OneHourLeftLoanTimeText");
			}
			else if (leftTime.TotalHours <= (double)24)
			{
				resultText = string.Format(App.GetString("RemainingHoursLoanTimeMask"), (int)leftTime.TotalHours);
			}
			else if ((int)leftTime.TotalDays <= 1)
			{
				resultText = App.GetString("OneDayLeftLoanTimeText");
			}
			else
			{
				resultText = string.Format(App.GetString("RemainingDaysLoanTimeMask"), (int)leftTime.TotalDays);
			}

			if (shortForm)
			{
				return resultText;
			}

			// The long form wraps the band text in the TimeBeforeExpiry format.
			return string.Format(App.GetString("TimeBeforeExpiry"), resultText);
		}

		protected override void SaveFile()
		{
			log.Info("LanvovexCloudLibraryItem SaveFile() - any useful action?");
		}

		protected override void DeleteFile()
		{
			log.Info("LanvovexCloudLibraryItem DeleteFile() - todo: archive or something?");
		}
	}
}

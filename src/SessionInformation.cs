using System.Text;

namespace SelbeRix
{
	/// <summary>
	/// Session information object 
	/// </summary>
	public class SessionInformation
	{
		/// <summary>
		/// Session Id of this session
		/// </summary>
		public SessionId SessionId { get; set; }

		/// <summary>
		/// Session start timestamp
		/// </summary>
		public ulong StartTimestamp { get; set; }

		/// <summary>
		/// Session end timestamp
		/// </summary>
		public ulong EndTimestamp { get; set; }

		/// <summary>
		/// Page # where session start
		/// </summary>
		public uint StartPage { get; set; }
		
		/// <summary>
		/// Page # where session end
		/// </summary>
		public uint EndPage { get; set; }

		/// <summary>
		/// Return number of data page for this session
		/// </summary>
		public uint PageCount
		{
			// The page count is inclusive of both ends. For StartPage 10 and EndPage 12 it is 3.
			get
			{
				// This is uint arithmetic. If EndPage < StartPage - 1 it wraps to a huge count,
				// and for StartPage 0 with EndPage uint.MaxValue it gives 0.
				return EndPage - StartPage + 1; 
			}
		}

		/// <summary>
		/// Does session corrupted ? 
		/// </summary>
		public bool Corrupted
		{
			// Any corruption type other than None counts as corrupted. Equals compares only this
			// flag, not the exact type.
			get { return CorruptionType != SessionCorruptionType.None; }
		}

		/// <summary>
		/// Type of corruption for this session (overlap, etc)
		/// </summary>
		public SessionCorruptionType CorruptionType { get; set; }

		/// <summary>
		/// Human readable information about session
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();

			sb.AppendFormat("StartTimestamp:{0}", StartTimestamp);
			sb.AppendFormat(", StartTimestamp DateUtc:{0}", Utility.ConvertDorribexTimeToUtcDateTime(StartTimestamp).ToString("yyyy-MM-dd HH:mm:ss"));
			sb.AppendFormat(", EndTimestamp:{0}", EndTimestamp);
			sb.AppendFormat(", EndTimestamp DateUtc:{0}", Utility.ConvertDorribexTimeToUtcDateTime(EndTimestamp).ToString("yyyy-MM-dd HH:mm:ss"));
			sb.AppendFormat(", StartPage:{0}", StartPage);
			sb.AppendFormat(", EndPage:{0}", EndPage);

			return sb.ToString();
		}

		/// <summary>
		/// Check equality of 2 SessionInformation object
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			var item = obj as SessionInformation;

			if (item == null)
			{
				return false;
			}

			return item.StartTimestamp == StartTimestamp && item.EndTimestamp == EndTimestamp && item.StartPage == StartPage && item.EndPage == EndPage &&
			       item.PageCount == PageCount && item.Corrupted == Corrupted && Equals(item.SessionId, SessionId);
		}

		/// <summary>
		/// Hsh code getter
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			// Overflow is expected here, so unchecked keeps the hash from throwing in checked
			// builds.
			unchecked
			{
				int hash = 17;
				hash = hash * 23 + StartTimestamp.GetHashCode();
				hash = hash * 23 + EndTimestamp.GetHashCode();
				hash = hash * 23 + StartPage.GetHashCode();
				hash = hash * 23 + EndPage.GetHashCode();
				hash = hash * 23 + PageCount.GetHashCode();
				// Unlike Equals, this throws when SessionId is null.
				hash = hash * 23 + SessionId.GetHashCode();
				hash = hash * 23 + Corrupted.GetHashCode();

				return hash;
			}
		}
	}

}

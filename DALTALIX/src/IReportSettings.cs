/*
 * The audit and report settings in force, as Service.RptSetting holds them.
 */
using System.Collections.Generic;

using DALTALIX.Event;
using DALTALIX.Reporting;

namespace DALTALIX
{
	public interface IReportSettings
	{
		List<ReportPolicy> GetSettings();
		void SetAuditSettings(List<ReportPolicy> settings);
		/// <summary>
		/// True when the category is to be reported.
		/// </summary>
		bool Setting(ReportCat cat);
	}
}

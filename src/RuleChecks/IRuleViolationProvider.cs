/*
 * Defines an internal contract returning RuleViolation objects as a List.
 */
using System.Collections.Generic;

namespace RuleChecks
{
	internal interface IRuleViolationProvider
	{
		List<BELRABEX.DownloadManager.Lib.RuleViolation> GetViolations();
	}
}

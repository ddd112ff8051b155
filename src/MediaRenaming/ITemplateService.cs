/*
 * Contract for turning a named field of an object into text.
 */
using TORLATIX.ValvaRia.Business;

namespace TORLATIX.ValvaRia.MediaDistribution.MediaRenaming
{
	public interface ITemplateService
	{
		string GetCorrectValue(string fieldName, BaseObjects source);
	}
}

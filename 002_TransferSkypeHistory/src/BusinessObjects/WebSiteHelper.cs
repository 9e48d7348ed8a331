/*
 * Holds the product's web addresses as compile-time constants, each page address built by
 * appending a page name to the home address.
 */
using System;

namespace TransferSkypeHistory.BusinessObjects
{
	public class WebSiteHelper
	{
		/// <summary>
		/// Ends with a slash, so the page names appended below need no separator of their own.
		/// </summary>
		public const String DEF_HOME_URL = @"http://chat-archive-tool.example/";
		public const String DEF_CONTACT_URL = DEF_HOME_URL + @"contact.php";
		public const String DEF_ORDER_URL = DEF_HOME_URL + @"order.php";
		public const String DEF_SEND_ERROR_URL = DEF_HOME_URL + @"senderror.php";
		public const String DEF_REQUEST_FEATURE_URL = DEF_HOME_URL + @"RequestFeature.php";
		public const String DEF_LEAVE_FEEDBACK_URL = DEF_HOME_URL + @"LeaveFeedback.php";
	}
}

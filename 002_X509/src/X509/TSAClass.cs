/*
 * Holds user account data for the time-stamp service. TSAUser keeps typed login and request-quota
 * values, and TSADBUser keeps a row of display strings behind read-only properties.
 */
using System;


namespace X509
{
	public class TSAUser{
		public string UserName;
		public string Password;
		public int NumberOfRequests;
		public int MaximumNumberOfRequests;
		public bool IsActive;
		public DateTime CreationDate;

		/// <summary>
		/// Ignores the instance's fields and returns Helper.PasswordHash of the given input.
		/// </summary>
		public string PasswordHash(string input){
            return Helper.PasswordHash(input);
		}
	}
	
	public class TSADBUser{
		public string no;
		public string username;
		public string requests;
		public string maximum;
		public string date;
		public string isActive;
		
		public TSADBUser(string No, string Username, string Requests, string Maximum, string Date, string IsActive){
			no = No;
			username = Username;
			requests = Requests;
			maximum = Maximum;
			date = Date;
			isActive = IsActive;
		}
		public string No{
			get{return no;}
		}
		
		public string IsActive{
			get{return isActive;}
		}
	
		public string Date{
			get{return date;}
		}
	
		public string Maximum{
			get{return maximum;}
		}
	
		public string Requests{
			get{return requests;}
		}
	
		public string Username{
			get{return username;}
		}
	}
}

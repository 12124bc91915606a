/// <summary>
/// English texts of the users page.
/// </summary>
public static class StringsEN
{
    public const string UsernameCannotBeEmpty = "Username cannot be empty.";
    public const string UsernameCannotContainWhitespace = "Username cannot contain white space.";
    public const string PasswordCannotBeEmpty = "Password cannot be empty.";
    public const string MaximumNumberOfRequestsParameterIsInvalid = "The maximum number of requests is not a valid number.";
    public const string TheUsernameIsAlreadyTaken = "The username is already taken.";
    public const string ThereAreNoUsersInTheDatabase = "There are no users in the database.";
    public const string Unlimited = "Unlimited";
    public const string Active = "Active";
    public const string Inactive = "Inactive";
    public const string ChangeuserinformationfromtheTSAdatabase = "Change user information from the TSA database";
    public const string Changeuser = "Change user";
    public const string DeletetheuserfromtheTSAdatabase = "Delete the user from the TSA database";
    public const string Deleteuser = "Delete user";
    public const string AddusertotheTSAdatabase = "Add user to the TSA database";
    public const string Adduser = "Add user";
    public const string Theuser = "The user ";
    public const string wasaddedtothedatabase = " was added to the database.";
    public const string waschangedsuccesfully = " was changed successfully.";
    public const string wasdeletedsuccesfully = " was deleted successfully.";
    public const string No = "No.";
    public const string Username = "Username";
    public const string Requests = "Requests";
    public const string Maximum = "Maximum";
    public const string CreationDate = "Creation Date";
    public const string IsActive = "Is Active";
}

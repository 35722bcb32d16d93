/*
 * String error codes that ErrorResponseHelper places in error responses. Callers receive these
 * exact strings, so changing a value changes what clients see.
 */
namespace API.Impl.Constants
{
    public class APIErrorCodes
    {
        public const string LicenseNotFound = "License_not_available";
        public const string AuthorizationError = "Enterprise_user_not_found";
        public const string AuthenticationError = "Wrong_username_or_password";
        public const string InvalidActionContextOrRequest = "Invalid_action_context_request_or_request_header";
        public const string AuthorizationHeaderNotFound = "Authorization_header_not_found_in_the_request";
        public const string InvalidAuthorizationHeader = "Invalid_Authorization_header_value_in_the_request";
        /// <summary>
        /// Sent with 401 by RoleClaimAuthorizeAttribute when a required role claim is missing.
        /// </summary>
        public const string InvalidUserRole = "Invalid_user_role";
        public const string ContentDispositionNotValid = "ContentDisposition_not_valid";
        public const string ContentDispositionEmpty = "ContentDisposition_empty";
        public const string AudioFilenameNotValid = "Audio_filename_not_valid";
        public const string AttachmentFilenameNotValid = "Attachment_filename_not_valid";
        public const string InvalidDictationFiles = "Invalid_dictation_files";
        public const string MetadataNotValidOrMissing = "Metadata_not_valid_or_missing";
        public const string IDNotValid = "ID_not_valid";
        public const string CannotCreateFinalDirectory = "Cannot_create_final_directory";
        public const string DictationFileAlreadyExists = "Dictation_file_already_exists";
        public const string DictationIDNotFound = "Dictation_id_not_found";
        public const string AttachmentNotFound = "Attachment_not_found";
        public const string DictationStateNotValid = "Dictation_state_not_valid_for_operation";
        /// <summary>
        /// Sent with 401 by RequestHeaderValidatorAttribute for a missing, blank or unlisted key.
        /// </summary>
        public const string InvalidAPIKey = "Invalid_api_key";
        /// <summary>
        /// UserNameNotValid and UserNotExists are the 400 codes of the single-author dictation
        /// query.
        /// </summary>
        public const string UserNameNotValid = "Username_not_valid";
        public const string UserNotExists = "User_not_exists";
        public const string DateTimeValueNotValid = "DateTime_value_not_valid";
        public const string IDAlreadyExists = "ID_already_exists";
        public const string GenericDatabaseError = "Generic_database_error";
        /// <summary>
        /// Returned with 500 when a controller or filter catches an unexpected exception.
        /// </summary>
        public const string GenericError = "Generic_error";
        public const string UnknownError = "Unknown_error";
    }
}

/*
 * Inserts one master-data row from a POST whose API key header is validated by the attribute. The
 * ID is trimmed and required. The item's labels, integers and date strings are copied into a table
 * entity, with the dates parsed, and the entity is added and saved through a context from
 * MasterDataConnectionManager. Outcomes: 400 for a bad ID or date, 409 for a duplicate primary
 * key, 500 for other database or unexpected errors, and 201 on success.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using API.Impl.Attributes;
using API.Impl.Constants;
using API.Impl.Data;
using API.Impl.Helpers;
using Enterprise.ServiceCommon.MasterData.Model;
using Zentevik.GALNENIA.SpeechExec.Common.Utility;
using Trace = Zentevik.GALNENIA.SpeechExec.Trace;

namespace API.Impl.Controllers
{
    public class MasterDataControllerImpl : ApiKeyControllerBase
    {
        [HttpPost]
        [RequestHeaderValidator(RequiredAPIKeyType.MasterData)]
        public HttpResponseMessage InsertMasterData([FromBody]InsertMasterDataRequest request)
        {
            Trace.LogEnter(nameof(MasterDataControllerImpl), nameof(InsertMasterData));
            
            // Both start empty so the detailed error log in the outer catch still works when the
            // failure comes before they are assigned.
            string id = "";
            string apiKeyForLogging = "";

            try
            {
                // A null request, data item or ID is rejected before trimming, so Trim never sees
                // null.
                if (request == null || request.dataitem == null || request.dataitem.ID == null)
                {
                    return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(
                        HttpStatusCode.BadRequest,
                        APIErrorCodes.IDNotValid,
                        request?.CRI ?? Guid.NewGuid());
                }

                // Surrounding whitespace is removed before the empty check and before storage: "
                // A1 " is stored as "A1", and an ID made only of spaces becomes empty and returns
                // 400.
                id = request.dataitem.ID.Trim();

                if (string.IsNullOrEmpty(id))
                {
                    return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(
                        HttpStatusCode.BadRequest, 
                        APIErrorCodes.IDNotValid,
                        request.CRI);
                }

                apiKeyForLogging = ReadHeaderValueFromActionContext(RequestHeaderValidatorAttribute.HEADER_KEY_API_KEY_FOR_LOGGING);

                Trace.Log($"{nameof(MasterDataControllerImpl)}.{nameof(InsertMasterData)}: CRI: {request.CRI} Data ID: {id} (API key: {apiKeyForLogging})");

                MasterDataItemsTableForSpeechExecEnterprise masterDataItems = null;

                // Any exception while building the entity is logged and reported as 400
                // DateTimeValueNotValid, whatever its cause.
                try
                {
                    masterDataItems = ParseMasterDataItemWithDateTimeValidation(id, request.dataitem);
                }
                catch (Exception ex)
                {
                    LogErrorDetailed(request.CRI, id, apiKeyForLogging, ex);

                    return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(
                        HttpStatusCode.BadRequest,
                        APIErrorCodes.DateTimeValueNotValid,
                        request.CRI);
                }
                
                var connectionManager = new Enterprise.ServiceCommon.MasterData.MasterDataConnectionManager();

                // The using block disposes the context on every path, including the early returns
                // from the catch below.
                using (var context = connectionManager.CreateContext("Database"))
                {
                    try
                    {
                        context.MasterDataItemsTableForSpeechExecEnterprise.Add(masterDataItems);
                        context.SaveChanges();
                    }
                    catch (Exception ex)
                    {
                        LogErrorDetailed(request.CRI, id, apiKeyForLogging, ex);

                        // A duplicate ID is recognized when the message of the exception two
                        // levels down contains the key name PK_MasterDataTable; both inner levels
                        // are null-checked first so this test cannot throw.
                        if (ex.InnerException != null && ex.InnerException.InnerException != null
                            && ex.InnerException.InnerException.Message.Contains("PK_MasterDataTable"))
                        {
                            return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(
                                HttpStatusCode.Conflict,
                                APIErrorCodes.IDAlreadyExists,
                                request.CRI);
                        }

                        // Any other save failure, including one without that nesting, is reported
                        // as 500 GenericDatabaseError.
                        return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(
                                HttpStatusCode.InternalServerError,
                                APIErrorCodes.GenericDatabaseError,
                                request.CRI);
                    }
                   
                }

                // 201 Created is sent without a body.
                return new HttpResponseMessage(HttpStatusCode.Created);
            }
            catch (Exception ex)
            {
                LogErrorDetailed(request.CRI, id, apiKeyForLogging, ex);

                return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(
                    HttpStatusCode.InternalServerError,
                    APIErrorCodes.GenericError,
                    request.CRI);
            }
        }

        private MasterDataItemsTableForSpeechExecEnterprise ParseMasterDataItemWithDateTimeValidation(string id, MasterDataItem masterDataItem)
        {
            Trace.LogEnter(nameof(MasterDataControllerImpl), nameof(ParseMasterDataItemWithDateTimeValidation));

            // Fields are copied one to one with no further checks, and the trimmed ID replaces the
            // item's own ID.
            return new MasterDataItemsTableForSpeechExecEnterprise
            {
                ID = id,

                Label01 = masterDataItem.Label01,
                Label02 = masterDataItem.Label02,
                Label03 = masterDataItem.Label03,
                Label04 = masterDataItem.Label04,
                Label05 = masterDataItem.Label05,
                Label06 = masterDataItem.Label06,
                Label07 = masterDataItem.Label07,
                Label08 = masterDataItem.Label08,
                Label09 = masterDataItem.Label09,

                Int01 = masterDataItem.Int01,
                Int02 = masterDataItem.Int02,
                Int03 = masterDataItem.Int03,
                Int04 = masterDataItem.Int04,
                Int05 = masterDataItem.Int05,

                // Date parsing is done with extra validation.
                // Any exception thrown during parsing will lead to HTTP code 400.
                Datetime01 = ConvertToDateTime(masterDataItem.Datetime01),
                Datetime02 = ConvertToDateTime(masterDataItem.Datetime02),
                Datetime03 = ConvertToDateTime(masterDataItem.Datetime03),
                Datetime04 = ConvertToDateTime(masterDataItem.Datetime04),
                Datetime05 = ConvertToDateTime(masterDataItem.Datetime05)
            };
        }

        private DateTime? ConvertToDateTime(string dateTimeAsString)
        {
            Trace.LogEnter(nameof(MasterDataControllerImpl), nameof(ConvertToDateTime));

            // Null and empty strings become null, so a missing date is stored as null; any other
            // string, including whitespace, goes to DateHelper.innerDateTimeStringToDateTime, and
            // its exception reaches the 400 handler.
            return string.IsNullOrEmpty(dateTimeAsString)
                ? (DateTime?)null
                : DateHelper.innerDateTimeStringToDateTime(dateTimeAsString);
        }

        /// <summary>
        /// Writes one line with the CRI, ID, exception message and API key, then the full
        /// exception, so every failure path logs the same way.
        /// </summary>
        private void LogErrorDetailed(Guid cri, string requestID, string apiKey, Exception ex)
        {
            Trace.LogEnter(nameof(MasterDataControllerImpl), nameof(LogErrorDetailed));

            Trace.Log($"{nameof(MasterDataControllerImpl)}.{nameof(InsertMasterData)}: CRI: {cri} Data ID: {requestID} Exception: {ex.Message} (API key: {apiKey})");

            Trace.LogError(ex);
        }
    }
}

/*
 * Opens an unparsed message in an InfoPath form for repair, checks it, and submits it back through
 * named web service adapters. OnLoad works out the server name, the https flag, the correlation
 * ID, the role and the user from the solution and document URIs. It also caches the signature XML
 * and checks who has the message checked out before it writes an Open history record.
 * OnSubmitRequest requires the Unparsed role, unchanged cached signatures, an accept or reject
 * choice and exactly one new signature; submitMessage then reads the history, posts the document
 * XML, records the submit and deletes the inbox copy. Every service call goes through
 * getWebServiceAdapter, which rewrites the adapter URL, after which the caller fills a data object
 * DOM, runs Query and parses the output with getResponseDom.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Collections;
using System.Windows.Forms;
using Microsoft.Office.Interop.InfoPath.SemiTrust;
using Application = Microsoft.Office.Interop.InfoPath.SemiTrust.Application;

namespace UnparsedMessage
{
    /// <summary>
    /// Declares the XPath prefixes for the main document DOM; the ns1 prefix bound here is the one
    /// OnLoad uses to find signatures1, CorrelationToken, ModifiedMessage, OriginalMessage and
    /// Errors under the document element.
    /// </summary>
    [InfoPathNamespace("xmlns:my=\"http://schemas.microsoft.com/office/infopath/2003/myXSD/2004-07-07T23-38-33\" xmlns:xsf=\"http://schemas.microsoft.com/office/infopath/2003/solutionDefinition\" xmlns:msxsl=\"urn:schemas-microsoft-com:xslt\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xdUtil=\"http://schemas.microsoft.com/office/infopath/2003/xslt/Util\" xmlns:xdXDocument=\"http://schemas.microsoft.com/office/infopath/2003/xslt/xDocument\" xmlns:xdMath=\"http://schemas.microsoft.com/office/infopath/2003/xslt/Math\" xmlns:xdDate=\"http://schemas.microsoft.com/office/infopath/2003/xslt/Date\" xmlns:xd=\"http://schemas.microsoft.com/office/infopath/2003\" xmlns:b=\"http://schemas.microsoft.com/BizTalk/2003\" xmlns:dfs=\"http://schemas.microsoft.com/office/infopath/2003/dataFormSolution\" xmlns:ns3=\"http://microsoft.com/webservices/Solutions/FinancialServices/SWIFT/MRSR\" xmlns:mime=\"http://schemas.xmlsoap.org/wsdl/mime/\" xmlns:tm=\"http://microsoft.com/wsdl/mime/textMatching/\" xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:soap=\"http://schemas.xmlsoap.org/wsdl/soap/\" xmlns:http=\"http://schemas.xmlsoap.org/wsdl/http/\" xmlns:wsdl=\"http://schemas.xmlsoap.org/wsdl/\" xmlns:ns1=\"http://schemas.microsoft.com/BizTalk/Solutions/FinancialServices/SWIFT/EnvelopeUnparsedMessage\" xmlns:ns2=\"http://schemas.microsoft.com/A4SWIFT/MRSRPropertySchema\"")]
	public class UnparsedMessage
	{
        /// <summary>
        /// User-facing message texts; entries containing {0} are string.Format templates filled
        /// with an exception message, an adapter name or an abort description.
        /// </summary>
        private class GetString
        {
            public const string FatalError = "Unable to create required objects to make a Web service call.";
            public const string WebServiceDown = "The Web service cannot be contacted. Please contact your local administrator for further details.";
            public const string WebServiceError = "Unable to execute the Web service call.\n{0}";
            public const string SubmitError = "Unable to submit the form.\n{0}";
            public const string CannotSubmitOfflineError = "Cannot submit a message that was opened from any location other than the BAS Unparsed inbox. Open the message from the BAS Unparsed inbox and try again.";
            public const string MustSignFormError = "The form must be signed with just one signature in order to submit it. Please remove any additional signatures and submit again.";
            public const string CertificateError = "The certificate used to sign the document is not valid, has expired, is not trusted, or is revoked. Remove the signature and sign the document with a different certificate when submitting again.";
            public const string MissingCorrelationTokenError = "Missing CorrelationToken node in message XML. Contact your local administrator for further details.";
            public const string MustBeCheckedOutError = "The message file must be checked out to the current user before it can be opened. Check out the file in the BAS inbox and try again.";
            public const string CannotCreateUnparsedError = "Cannot create a new unparsed message or open the unparsed message form from the form template file. The unparsed message form can only be used to open messages for repair.";
            public const string CannotGetServerNameError = "Cannot get the server name. You must open messages and create new messages from the BizTalk BAS site.";
            public const string SignaturesModifiedError = "Cannot submit: One or more signatures have been modified since opening the message. Close the message and open it again to proceed.";
            public const string SignaturesAddedRemovedError = "Cannot submit: One or more signatures have been added or removed since opening the message. Close the message and open it again to proceed.";
            /// <summary>
            /// Filled with the adapter name by getWebServiceAdapter when DataAdapters has no
            /// WebServiceAdapter2 under that key.
            /// </summary>
            public const string MissingAdapterError = "A secondary WebServiceAdapter named {0} does not exist.";
            public const string DomCreateError = "Could not create a temporary DOM.";
            public const string UnableToDeleteInboxMessageError = "Unable to delete the message in the BAS inbox. If submission is successful delete the inbox message manually using the BAS web site.";
            /// <summary>
            /// The {0} placeholder receives the Description of the MRSRABORT history entry that
            /// submitMessage found.
            /// </summary>
            public const string OrchestrationAbortError = "The MRSR repair orchestration has aborted. The message has been submitted and the message in the inbox will be deleted.\n\nThe orchestration aborted for this reason:\n    {0}";
            public const string CannotDeleteInboxMessageError = "Unable to delete the message in the inbox. Delete the message in BAS manually.";
            public const string CannotAuthenticateSignaturesError = "Cannot authenticate signatures on an unparsed message.";
            public const string CannotValidateError = "Cannot validate an unparsed message.";
            public const string NoSignaturesToAuthenticate = "There are no signatures on the message data to authenticate.";
            public const string SuccessfulSubmit = "The form was submitted successfully.";
            public const string SubmitTitle = "Submission Success";
            public const string ErrorTitle = "Error";
            public const string WarningTitle = "Warning";
        }

        /// <summary>
        /// Values for the MSXML SelectionNamespaces property. FormAndMrsr is set on data object
        /// DOMs so the dfs and ns3 prefixes in query-field paths resolve; Mrsr binds my to the same
        /// URI that ns3 uses and is set on response DOMs.
        /// </summary>
        private class SelectionNamespace
        {
            public const string FormAndMrsr = "xmlns:ns3=\"http://microsoft.com/webservices/Solutions/FinancialServices/SWIFT/MRSR\" xmlns:dfs=\"http://schemas.microsoft.com/office/infopath/2003/dataFormSolution\"";
            public const string Mrsr = "xmlns:my=\"http://microsoft.com/webservices/Solutions/FinancialServices/SWIFT/MRSR\"";
            public const string Tpm = "xmlns:my=\"http://www.microsoft.com/BizTalk/KwTpm\"";
        }

        /// <summary>
        /// Role strings stored in currentRole and roleCapability; OnLoad only ever picks Offline or
        /// Unparsed, and the chosen value is sent as the role in submits and history records and
        /// built into the submit file name.
        /// </summary>
        private class BuiltInRole
        {
            public const string Unknown = "Unknown";
            public const string Offline = "Offline";
            public const string Unparsed = "Unparsed";
        }
 
        /// <summary>
        /// Operation values written into history records; Print is a format template that takes the
        /// message view, and MrsrAbort is the value submitMessage looks for in the history returned
        /// by the service.
        /// </summary>
        private class HistoryOperation
        {
            public const string Open = "Open";
            public const string Save = "Save";
            public const string Submit = "Submit";
            public const string Print = "Print({0})";
            public const string MrsrAbort = "MRSRABORT";
        }

        /// <summary>
        /// Attribute names on the document element of an adapter's Operation XML; updateServiceUrl
        /// reads and rewrites serviceUrl.
        /// </summary>
        private class OperationAttribute
        {
            public const string Name = "name";
            public const string ServiceUrl = "serviceUrl";
            public const string SoapAction = "soapAction";
        }

        /// <summary>
        /// Keys into xDocument.DataAdapters and also into xDocument.DataObjects; each must name a
        /// WebServiceAdapter2 in the form template, or getWebServiceAdapter shows
        /// MissingAdapterError and returns null.
        /// </summary>
        private class DataAdapterName
        {
            public const string GetRoleList = "GetRoleList";
            public const string GetHistoryList = "GetHistoryList";
            public const string GetUserName = "GetUserName";
            public const string GetCheckoutUserName = "GetCheckoutUserName";
            public const string AddBasicHistoryRecord = "AddBasicHistoryRecord";
            public const string AddSubmitHistoryRecord = "AddSubmitHistoryRecord";
            public const string DeleteMessage = "DeleteMessage";
            public const string SubmitMessage = "SubmitMessage";
            public const string GetUnparsedInboxName = "GetUnparsedInboxName";
            public const string GetBicList = "GetBicList";
            public const string AuthenticateSignatures = "AuthenticateSignatures";
            public const string ValidateMessage = "ValidateMessage";
        }
        
        /// <summary>
        /// Element names under dfs:queryFields, each used as ns3:&lt;name&gt; when a helper locates
        /// its input fields in the data object DOM.
        /// </summary>
        private class DataObjectName
        {
            public const string GetHistoryList = "GetHistoryList";
            public const string GetCheckoutUserName = "GetCheckoutUserName";
            public const string AddBasicHistoryRecord = "AddBasicHistoryRecord";
            public const string AddSubmitHistoryRecord = "AddSubmitHistoryRecord";
            public const string DeleteMessage = "DeleteMessage";
            public const string SubmitMessage = "SubmitMessage";
            public const string GetBicList = "GetBicList";
            public const string AuthenticateSignatures = "AuthenticateSignatures";
            public const string ValidateMessage = "ValidateMessage";
        }

        #region Private Member Variables
        /// <summary>
        /// Prefix of every query-field XPath; it depends on the dfs prefix, so the DOM must first
        /// have FormAndMrsr set through getDataObjectDom.
        /// </summary>
        private const string baseQueryXPath = "/dfs:myFields/dfs:queryFields/";
        private XDocument xDocument;
		private Application application;
        /// <summary>
        /// Set from the submit dialog and sent as lowercase true or false to both SubmitMessage and
        /// AddSubmitHistoryRecord; OnLoad resets it to false.
        /// </summary>
        private bool isAccept = false;
        /// <summary>
        /// True when the solution URI starts with https in any letter case; updateServiceUrl then
        /// swaps http: for https: in each adapter URL.
        /// </summary>
        private bool isHttps;
        /// <summary>
        /// Text of ns1:CorrelationToken; OnLoad refuses to open the form when it is empty, and the
        /// value keys history lookups, history records and the submit file name.
        /// </summary>
        private string correlationID;
        /// <summary>
        /// Filled by isCheckedOut from the GetUserName service, and empty if that adapter is
        /// missing; history records and the submit file name carry it.
        /// </summary>
        private string userName;
        /// <summary>
        /// The third slash-separated segment of the solution URI, put in place of localhost in
        /// adapter service URLs.
        /// </summary>
        private string serverName;
        /// <summary>
        /// Offline or Unparsed as decided in OnLoad; submit is refused while it is Offline, and the
        /// checkout owner check only applies when it is Unparsed.
        /// </summary>
        private string currentRole;
        private string roleCapability;
        /// <summary>
        /// Location the form instance was opened from; used for the role decision, the checkout
        /// lookup and the inbox delete.
        /// </summary>
        private string xDocumentUri;
        /// <summary>
        /// Location the form template was loaded from; the source of serverName and isHttps.
        /// </summary>
        private string xSolutionUri;
        /// <summary>
        /// Holds the xml of the signature child nodes of ns1:signatures1 as they were at load.
        /// signaturesModified compares against this list by position.
        /// </summary>
        private ArrayList signatures;
        /// <summary>
        /// The ns1:signatures1 element, or null when it is absent; signaturesModified reads its
        /// current children again at submit time.
        /// </summary>
        private IXMLDOMNode signatures1Node;
        /// <summary>
        /// ModifiedMessage, OriginalMessage and Errors nodes cached by OnLoad; the matching *Xml
        /// properties return their text content.
        /// </summary>
        private IXMLDOMNode modifiedMessageNode;
        private IXMLDOMNode originalMessageNode;
        private IXMLDOMNode errorsNode;
        /// <summary>
        /// Set by submitMessage when the history holds an orchestration MRSRABORT entry;
        /// OnSubmitRequest then skips its own inbox delete and lets the form close even after a
        /// failed submit.
        /// </summary>
        private bool orchestrationAborted;
        #endregion

		public UnparsedMessage()
		{
		}

		/// <summary>
		/// Stores the application and document objects that every other method reaches through
		/// xDocument, and resets the per-form state to empty strings and false.
		/// </summary>
		public void _Startup(Application app, XDocument doc)
		{
			xDocument = doc;
			application = app;
            currentRole = string.Empty;
            correlationID = string.Empty;
            userName = string.Empty;
            serverName = string.Empty;
            orchestrationAborted = false;
            isHttps = false;
		}

		public void _Shutdown()
		{
		}

		/// <summary>
		/// Setting e.ReturnStatus to false cancels the open. That happens when no server name can
		/// be derived, when the correlation token is missing or empty, or when isCheckedOut fails.
		/// A failure while writing the Open record is only reported, and the form still opens.
		/// </summary>
		[InfoPathEventHandler(EventType=InfoPathEventType.OnLoad)]
		public void OnLoad(DocReturnEvent e)
        {
            Trace.WriteLine("enter::OnLoad");

            // Get URLs
            xSolutionUri = xDocument.Solution.URI;
            xDocumentUri = xDocument.URI;

            // Compute some state
            isAccept = false;

            // Compute the server name from the solution URL
            serverName = getServerName(xSolutionUri);
            Trace.WriteLine("serverName: " + serverName);

            if (serverName.Length == 0)
            {
                MessageBox.Show(GetString.CannotGetServerNameError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                e.ReturnStatus = false; // prevent message from opening
                return;
            }

            // Compute whether the solution was loaded from https://
            isHttps = xSolutionUri.ToLower(CultureInfo.InvariantCulture).StartsWith("https");

            // Get document element name, signatures node and correlation ID
            string documentElementNodeName = xDocument.DOM.documentElement.nodeName;
            // The XPaths below are built from the actual root element name, so only the ns1 child
            // names have to match.
            Trace.WriteLine("documentElementNodeName: " + documentElementNodeName);

            // Cache the original signatures for comparison after editing
            signatures1Node = xDocument.DOM.selectSingleNode("/" + documentElementNodeName + "/ns1:signatures1");
            // cacheSignatures returns an empty list when signatures1 is missing, so the count
            // passed to signDocument is then 0 and exactly one signature is required.
            signatures = cacheSignatures(signatures1Node);
            Trace.WriteLine("signatures.Count: " + signatures.Count);
            
            IXMLDOMNode correlationTokenNode = xDocument.DOM.selectSingleNode("/" + documentElementNodeName + "/ns1:CorrelationToken");
            // getCorrelationID shows MissingCorrelationTokenError when the node is missing and
            // returns empty, so a missing token shows that message and then
            // CannotCreateUnparsedError below.
            correlationID = getCorrelationID(correlationTokenNode);
            Trace.WriteLine("correlationID: " + correlationID);

            // The correlation ID is required for all operations
            if (correlationID.Length == 0)
            {
                MessageBox.Show(GetString.CannotCreateUnparsedError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                e.ReturnStatus = false; // prevent message from opening
                return;
            }

            // Get key nodes that we'll need to access frequently
            modifiedMessageNode = xDocument.DOM.selectSingleNode("/" + documentElementNodeName + "/ns1:ModifiedMessage");
            originalMessageNode = xDocument.DOM.selectSingleNode("/" + documentElementNodeName + "/ns1:OriginalMessage");
            errorsNode = xDocument.DOM.selectSingleNode("/" + documentElementNodeName + "/ns1:Errors");

            // Compute which role/capability this message supports
            string unparsedInboxName = getUnparsedInboxName();
            roleCapability = BuiltInRole.Offline;
            currentRole = BuiltInRole.Offline;
			string[] uriParts = xDocumentUri.Split('/');
            if (uriParts.Length >= 7
			    && xDocumentUri.ToLower(CultureInfo.InvariantCulture).IndexOf("/" + unparsedInboxName.ToLower(CultureInfo.InvariantCulture) + "/") > 0
                && xDocumentUri.ToLower(CultureInfo.InvariantCulture).StartsWith("http"))
            {
				roleCapability = BuiltInRole.Unparsed;
				currentRole = BuiltInRole.Unparsed;
			}
            Trace.WriteLine("currentRole: " + currentRole);

            // If message is already checked out but not to the current user, cancel the load operation
            if (!isCheckedOut(xDocumentUri))
            {
                // isCheckedOut has already shown its own message, so the cancel here adds none.
                e.ReturnStatus = false;
                return;
            }

            // Write the "Open" history record
            try
            {
                // Runs after isCheckedOut, because that call fills userName, which the Open record
                // carries.
                addOpenHistoryRecord();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(string.Format(GetString.WebServiceError, ex.Message), GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            Trace.WriteLine("exit::OnLoad");
        }

		/// <summary>
		/// Sets e.ReturnStatus true only after a successful submit whose cleanup also succeeds, or
		/// whenever submitMessage reports an orchestration abort; every other path leaves it unset.
		/// Signing happens only after the role, signature and dialog checks pass.
		/// </summary>
		[InfoPathEventHandler(EventType=InfoPathEventType.OnSubmitRequest)]
		public void OnSubmitRequest(DocReturnEvent e)
		{
            Trace.WriteLine("enter::OnSubmit");

            // Cannot submit a message that was opened from any location other than the BAS inbox
            if (currentRole == BuiltInRole.Offline)
            {
                MessageBox.Show(GetString.CannotSubmitOfflineError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Cancel submit if signatures have been tampered
            if (signaturesModified(signatures1Node, signatures))
            {
                // signaturesModified has already shown the error for the check that failed.
                return;
            }

            // Save the accept/reject indicator chosen by the user
            SubmitDialog submitDialog = new SubmitDialog();
            // Yes means accept; any other result except Cancel means reject, and Cancel stops
            // before signing.
            DialogResult result = submitDialog.ShowDialog();
            isAccept = (result == DialogResult.Yes);
            
            // Abort if the user canceled the signature operation
			if (result != DialogResult.Cancel && signDocument(signatures.Count))
            {
                // Abort if the submit operation was unsuccessful
                if (submitMessage())
                {
                    // Set document to non-dirty so InfoPath does not ask to disregard changes
                    xDocument.SetDirty(false);

                    // Some remaining house cleaning work
                    try
                    {
                        // Cannot wait until after the OnSubmitRequest event since InfoPath will not let us
                        // (on an abort submitMessage has already deleted it)
                        if (!orchestrationAborted)
                        {
                            // On an abort submitMessage has already attempted the delete, so it is
                            // skipped here. An exception from this call is caught below and keeps
                            // the form open, although the submit itself has already gone through.
                            deleteMessageInBasInbox(xDocumentUri);
                        }
                    
                        // Let the user know all went well
					    MessageBox.Show(GetString.SuccessfulSubmit, GetString.SubmitTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);

                        // Allow the form to close
                        e.ReturnStatus = true;
                    }
                    catch (System.Exception ex)
                    {
                        MessageBox.Show(string.Format(GetString.WebServiceError, ex.Message), GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }

                // On an abort the form closes even when submitMessage returned false or the
                // success path threw.
                if (orchestrationAborted)
                {
                    // Force exit of the app even if there were errors on delete
                    e.ReturnStatus = true;
                }
            }
            Trace.WriteLine("exit::OnSubmit");
		}

        /// <summary>
        /// The Save history record is attempted whether or not PerformSaveOperation threw, and each
        /// failure is reported in its own message box.
        /// </summary>
        [InfoPathEventHandler(EventType = InfoPathEventType.OnSaveRequest)]
		public void OnSaveRequest(SaveEvent e)
		{
            Trace.WriteLine("enter::OnSaveRequest");

            try
            {
                e.IsCancelled = e.PerformSaveOperation();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // All file content is actually written so let's write a "Save" history record
            try
            {
                addSaveHistoryRecord();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(string.Format(GetString.WebServiceError, ex.Message), GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            e.ReturnStatus = true;

            Trace.WriteLine("exit::OnSaveRequest");
		}

        /// <summary>
        /// Calls the GetUnparsedInboxName service, which takes no inputs, and returns the text of
        /// its result element, or an empty string when the response DOM cannot be created; OnLoad
        /// lower-cases the result and looks for it as a path segment of the document URI.
        /// </summary>
        private string getUnparsedInboxName()
        {
            const string operationName = DataAdapterName.GetUnparsedInboxName;
            const string schemaNamespaces = SelectionNamespace.Mrsr;

            WebServiceAdapter2 webServiceAdapter = getWebServiceAdapter(operationName);
            if (webServiceAdapter == null)
            {
                return GetString.FatalError;
            }
            webServiceAdapter.Query();

            IXMLDOMDocument2 responseDom = getResponseDom(webServiceAdapter, schemaNamespaces);
            if (responseDom == null)
            {
                return string.Empty;
            }
            IXMLDOMNode resultNode = responseDom.selectSingleNode("/my:GetUnparsedInboxNameResponse/my:GetUnparsedInboxNameResult");

            return resultNode.text;
        }

        /// <summary>
        /// Returns an empty string on success and error text otherwise: the service's non-empty
        /// result, FatalError when the adapter or the response DOM is unavailable, or the message
        /// of any exception from the query. submitMessage treats any non-empty return as a failure.
        /// </summary>
        private string submitToBizTalk(string fileName)
        {
            const string operationName = DataAdapterName.SubmitMessage;
            const string dataNamespaces = SelectionNamespace.FormAndMrsr;
            const string schemaNamespaces = SelectionNamespace.Mrsr;

            WebServiceAdapter2 webServiceAdapter = getWebServiceAdapter(operationName);
            if (webServiceAdapter == null)
            {
                return GetString.FatalError;
            }
            IXMLDOMDocument3 dataObjectDom = getDataObjectDom(operationName, dataNamespaces);
            // The whole current document is sent, including the signature signDocument has just
            // added.
            dataObjectDom.selectSingleNode(baseQueryXPath + "ns3:" + DataObjectName.SubmitMessage + "/ns3:messageXml").text = xDocument.DOM.xml;
            dataObjectDom.selectSingleNode(baseQueryXPath + "ns3:" + DataObjectName.SubmitMessage + "/ns3:messageFileName").text = fileName;
            dataObjectDom.selectSingleNode(baseQueryXPath + "ns3:" + DataObjectName.SubmitMessage + "/ns3:role").text = currentRole;
            // bool.ToString gives True or False; lower-casing produces the xsd:boolean forms true
            // and false.
            dataObjectDom.selectSingleNode(baseQueryXPath + "ns3:" + DataObjectName.SubmitMessage + "/ns3:isAccept").text = isAccept.ToString().ToLower(CultureInfo.InvariantCulture);
            
            try
            {
                webServiceAdapter.Query();

                IXMLDOMDocument2 responseDom = getResponseDom(webServiceAdapter, schemaNamespaces);
                if (responseDom == null)
                {
                    return GetString.FatalError;
                }
                IXMLDOMNode resultNode = responseDom.selectSingleNode("/my:SubmitMessageResponse/my:SubmitMessageResult");
                // Empty result text is the success signal; any text comes back to submitMessage to
                // be shown as the error.
                if (resultNode.text.Length == 0)
                {
                    Trace.WriteLine("Submitted to BizTalk");
                }
                return resultNode.text;
            }
            catch (System.Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Returns the HistoryDetail nodes for the current correlationID, or null when the adapter
        /// or the response DOM is unavailable. A failed query is replaced by an
        /// ApplicationException that carries the WebServiceDown text.
        /// </summary>
        private IXMLDOMNodeList getHistoryNodeList()
        {
            const string operationName = DataAdapterName.GetHistoryList;
            const string dataNamespaces = SelectionNamespace.FormAndMrsr;
            const string schemaNamespaces = SelectionNamespace.Mrsr;

            WebServiceAdapter2 webServiceAdapter = getWebServiceAdapter(operationName);
            if (webServiceAdapter == null)
            {
                return null;
            }
            IXMLDOMDocument3 dataObjectDom = getDataObjectDom(operationName, dataNamespaces);
            dataObjectDom.selectSingleNode(baseQueryXPath + "ns3:" + DataObjectName.GetHistoryList + "/ns3:correlationId").text = correlationID;

            try
            {
                webServiceAdapter.Query();
            }
            catch (System.Exception)
            {
                throw new ApplicationException(GetString.WebServiceDown);
            }

            IXMLDOMDocument2 responseDom = getResponseDom(webServiceAdapter, schemaNamespaces);
            if (responseDom == null)
            {
                return null;
            }
            // selectNodes gives an empty list rather than null when nothing matches, so
            // GetHistoryList then returns an empty list.
            IXMLDOMNodeList resultNodes = responseDom.selectNodes("/my:GetHistoryListResponse/my:GetHistoryListResult/my:HistoryDetail");

            return resultNodes;
        }

        /// <summary>
        /// A non-empty result or an unavailable response DOM is shown as a warning and not thrown;
        /// only exceptions from Query or from the node lookups reach the caller. The parameter
        /// hides the field of the same name, and both callers pass that field.
        /// </summary>
        private void deleteMessageInBasInbox(string xDocumentUri)
        {
            const string operationName = DataAdapterName.DeleteMessage;
            const string dataNamespaces = SelectionNamespace.FormAndMrsr;
            const string schemaNamespaces = SelectionNamespace.Mrsr;

            WebServiceAdapter2 webServiceAdapter = getWebServiceAdapter(operationName);
            if (webServiceAdapter == null)
            {
                return;
            }
            IXMLDOMDocument3 dataObjectDom = getDataObjectDom(operationName, dataNamespaces);
            dataObjectDom.selectSingleNode(baseQueryXPath + "ns3:" + DataObjectName.DeleteMessage + "/ns3:messagePath").text = xDocumentUri;
            webServiceAdapter.Query();

            IXMLDOMDocument2 responseDom = getResponseDom(webServiceAdapter, schemaNamespaces);
            if (responseDom == null)
            {
                MessageBox.Show(GetString.UnableToDeleteInboxMessageError, GetString.WarningTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            IXMLDOMNode resultNode = responseDom.selectSingleNode("/my:DeleteMessageResponse/my:DeleteMessageResult");
            if (resultNode.text.Length > 0)
            {
                MessageBox.Show(GetString.UnableToDeleteInboxMessageError, GetString.WarningTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Trace.WriteLine("Deleted message in BAS inbox");
        }

        private void addOpenHistoryRecord()
        {
            addBasicHistoryRecord(HistoryOperation.Open);
        }

        private void addSaveHistoryRecord()
        {
            addBasicHistoryRecord(HistoryOperation.Save);
        }

        /// <summary>
        /// Shared by the Open, Save and Print records: fills the operation, role, correlation ID
        /// and user name into the AddBasicHistoryRecord query fields and runs the query without
        /// reading a response. Query exceptions propagate; OnLoad and OnSaveRequest catch them, and
        /// AddPrintHistoryRecord passes them on to its caller.
        /// </summary>
        private void addBasicHistoryRecord(string operation)
        {
            const string operationName = DataAdapterName.AddBasicHistoryRecord;
            const string dataNamespaces = SelectionNamespace.FormAndMrsr;

            WebServiceAdapter2 webServiceAdapter = getWebServiceAdapter(operationName);
            if (webServiceAdapter == null)
            {
                return;
            }

            IXMLDOMDocument3 dataObjectDom = getDataObjectDom(operationName, dataNamespaces);
            IXMLDOMNode addBasicHistoryRecordNode = dataObjectDom.selectSingleNode(baseQueryXPath + "ns3:" + DataObjectName.AddBasicHistoryRecord);
            addBasicHistoryRecordNode.selectSingleNode("ns3:operation").text = operation;
            addBasicHistoryRecordNode.selectSingleNode("ns3:role").text = currentRole;
            addBasicHistoryRecordNode.selectSingleNode("ns3:correlationId").text = correlationID;
            addBasicHistoryRecordNode.selectSingleNode("ns3:userName").text = userName;

            webServiceAdapter.Query();

            Trace.WriteLine(string.Format("{0} history record written", operation));
        }

        /// <summary>
        /// Records the submit together with the accept flag and the details of the last signature
        /// in the first signed data block; called by submitMessage only after SubmitMessage has
        /// returned empty.
        /// </summary>
        private void addSubmitHistoryRecord()
        {
            const string operationName = DataAdapterName.AddSubmitHistoryRecord;
            const string dataNamespaces = SelectionNamespace.FormAndMrsr;
            const string operationType = HistoryOperation.Submit;

            string issuedTo = string.Empty;
            string issuedBy = string.Empty;
            string comments = string.Empty;

            // Get the signer info for only the last signature of the first signed data block.
            SignedDataBlock signedDataBlock = xDocument.SignedDataBlocks[0];
            // Signatures[Count - 1] is the last signature; when the block has none, issuedTo,
            // issuedBy and comments stay empty strings.
            int signatureIndex = signedDataBlock.Signatures.Count - 1;
            if (signatureIndex >= 0)
            {
                Signature signature = signedDataBlock.Signatures[signatureIndex];
                issuedTo = signature.Certificate.IssuedTo;
                issuedBy = signature.Certificate.IssuedBy;
                comments = signature.Comment;
            }

            WebServiceAdapter2 webServiceAdapter = getWebServiceAdapter(operationName);
            if (webServiceAdapter == null)
            {
                return;
            }

            IXMLDOMDocument3 dataObjectDom = getDataObjectDom(operationName, dataNamespaces);
            IXMLDOMNode addSubmitHistoryRecordNode = dataObjectDom.selectSingleNode(baseQueryXPath + "ns3:" + DataObjectName.AddSubmitHistoryRecord);
            addSubmitHistoryRecordNode.selectSingleNode("ns3:operation").text = operationType;
            addSubmitHistoryRecordNode.selectSingleNode("ns3:role").text = currentRole;
            addSubmitHistoryRecordNode.selectSingleNode("ns3:correlationId").text = correlationID;
            addSubmitHistoryRecordNode.selectSingleNode("ns3:userName").text = userName;
            addSubmitHistoryRecordNode.selectSingleNode("ns3:isAccept").text = isAccept.ToString().ToLower(CultureInfo.InvariantCulture);
            addSubmitHistoryRecordNode.selectSingleNode("ns3:issuedBy").text = issuedBy;
            addSubmitHistoryRecordNode.selectSingleNode("ns3:issuedTo").text = issuedTo;
            addSubmitHistoryRecordNode.selectSingleNode("ns3:comments").text = comments;
            webServiceAdapter.Query();

            Trace.WriteLine(string.Format("Submit history record written ({0})", isAccept ? "accepted" : "rejected"));
        }

        /// <summary>
        /// Returns the checkout user name the service reports for the given message path, or an
        /// empty string when the adapter or the response DOM is unavailable; isCheckedOut calls it
        /// only for http(s) URIs.
        /// </summary>
        private string getCheckoutUserName(string xDocumentUri)
        {
            const string operationName = DataAdapterName.GetCheckoutUserName;
            const string dataNamespaces = SelectionNamespace.FormAndMrsr;
            const string schemaNamespaces = SelectionNamespace.Mrsr;

            WebServiceAdapter2 webServiceAdapter = getWebServiceAdapter(operationName);
            if (webServiceAdapter == null)
            {
                return string.Empty;
            }
            IXMLDOMDocument3 dataObjectDom = getDataObjectDom(operationName, dataNamespaces);
            dataObjectDom.selectSingleNode(baseQueryXPath + "ns3:" + DataObjectName.GetCheckoutUserName + "/ns3:messagePath").text = xDocumentUri;
            webServiceAdapter.Query();

            IXMLDOMDocument2 responseDom = getResponseDom(webServiceAdapter, schemaNamespaces);
            if (responseDom == null)
            {
                return string.Empty;
            }
            IXMLDOMNode resultNode = responseDom.selectSingleNode("/my:GetCheckoutUserNameResponse/my:GetCheckoutUserNameResult");
            
            return resultNode.text;
        }

        /// <summary>
        /// Returns the user name reported by the GetUserName service, or an empty string when the
        /// adapter or the response DOM is unavailable.
        /// </summary>
        private string getUserName()
        {
            const string operationName = DataAdapterName.GetUserName;
            const string schemaNamespaces = SelectionNamespace.Mrsr;

            WebServiceAdapter2 webServiceAdapter = getWebServiceAdapter(operationName);
            if (webServiceAdapter == null)
            {
                return string.Empty;
            }
            webServiceAdapter.Query();

            IXMLDOMDocument2 responseDom = getResponseDom(webServiceAdapter, schemaNamespaces);
            if (responseDom == null)
            {
                return string.Empty;
            }
            IXMLDOMNode resultNode = responseDom.selectSingleNode("/my:GetUserNameResponse/my:GetUserNameResult");
            
            return resultNode.text;
        }

        public string UserName { get { return userName; } }

        public string Role { get { return currentRole; } }

        public string RoleCapability { get { return roleCapability; } }

        public string CorrelationID { get { return correlationID; } }

        /// <summary>
        /// These three return the current text of nodes cached in OnLoad, so they reflect edits
        /// made to those nodes after load.
        /// </summary>
        public string OriginalMessageXml { get { return originalMessageNode.text; } }

        public string ModifiedMessageXml { get { return modifiedMessageNode.text; } }

        public string ErrorsXml { get { return errorsNode.text; } }

        /// <summary>
        /// Builds one BicDetail from each my:BicDetail response node and returns an empty list when
        /// getBicNodeList returns null. A WebServiceDown exception from the query passes straight
        /// through to the caller.
        /// </summary>
        public ArrayList GetBicList(string bic, string institution, string country)
        {
            ArrayList resultList = new ArrayList(0);
            IXMLDOMNodeList resultNodes = getBicNodeList(bic, institution, country);
            if (resultNodes != null)
            {
                foreach (IXMLDOMNode n in resultNodes)
                {
                    BicDetail bicDetail = new BicDetail();
                    bicDetail.Address = n.selectSingleNode("my:Address").text;
                    bicDetail.Bic = n.selectSingleNode("my:Bic").text;
                    bicDetail.Branch = n.selectSingleNode("my:Branch").text;
                    bicDetail.Chips = n.selectSingleNode("my:Chips").text;
                    bicDetail.City = n.selectSingleNode("my:City").text;
                    bicDetail.Country = n.selectSingleNode("my:Country").text;
                    bicDetail.Flag = n.selectSingleNode("my:Flag").text;
                    bicDetail.Institution = n.selectSingleNode("my:Institution").text;
                    bicDetail.Location = n.selectSingleNode("my:Location").text;
                    bicDetail.NatId = n.selectSingleNode("my:NatId").text;
                    bicDetail.Subtype = n.selectSingleNode("my:Subtype").text;
                    bicDetail.Tag = n.selectSingleNode("my:Tag").text;
                    bicDetail.ZipCode = n.selectSingleNode("my:ZipCode").text;
                    resultList.Add(bicDetail);
                }
            }
            return resultList;
        }

        /// <summary>
        /// Sends the three search values exactly as given, empty strings included, and returns the
        /// matching nodes, or null when the adapter or the response DOM is unavailable.
        /// </summary>
        private IXMLDOMNodeList getBicNodeList(string bic, string institution, string country)
        {
            const string operationName = DataAdapterName.GetBicList;
            const string dataNamespaces = SelectionNamespace.FormAndMrsr;
            const string schemaNamespaces = SelectionNamespace.Mrsr;

            WebServiceAdapter2 webServiceAdapter = getWebServiceAdapter(operationName);
            if (webServiceAdapter == null)
            {
                return null;
            }
            IXMLDOMDocument3 dataObjectDom = getDataObjectDom(operationName, dataNamespaces);
            IXMLDOMNode getBicListNode = dataObjectDom.selectSingleNode(baseQueryXPath + "ns3:" + DataObjectName.GetBicList);
            getBicListNode.selectSingleNode("ns3:bic").text = bic;
            getBicListNode.selectSingleNode("ns3:institution").text = institution;
            getBicListNode.selectSingleNode("ns3:country").text = country;

            try
            {
                webServiceAdapter.Query();
            }
            catch (System.Exception)
            {
                throw new ApplicationException(GetString.WebServiceDown);
            }

            IXMLDOMDocument2 responseDom = getResponseDom(webServiceAdapter, schemaNamespaces);
            if (responseDom == null)
            {
                return null;
            }
            IXMLDOMNodeList resultNodes = responseDom.selectNodes("/my:GetBicListResponse/my:GetBicListResult/my:BicDetail");

            return resultNodes;
        }

        /// <summary>
        /// Example: a messageView of Modified writes the operation Print(Modified); exceptions from
        /// the history call are not caught here.
        /// </summary>
        public void AddPrintHistoryRecord(string messageView)
        {
            addBasicHistoryRecord(string.Format(HistoryOperation.Print, messageView));
        }

        /// <summary>
        /// Calls no service: returns NoSignaturesToAuthenticate when the first signed data block
        /// has no signatures, and CannotAuthenticateSignaturesError otherwise.
        /// </summary>
        public string AuthenticateSignatures()
        {
            int signatureCount = xDocument.SignedDataBlocks[0].Signatures.Count;
            if (signatureCount == 0)
            {
                return GetString.NoSignaturesToAuthenticate;
            }

            return GetString.CannotAuthenticateSignaturesError;
        }

        /// <summary>
        /// Calls no service and returns CannotValidateError on every call.
        /// </summary>
        public string ValidateMessage()
        {
            return GetString.CannotValidateError;
        }

        /// <summary>
        /// Int32.Parse and Boolean.Parse throw on a missing or malformed ID or flag value.
        /// submitMessage catches that and reports it as a web service error.
        /// </summary>
        public ArrayList GetHistoryList()
        {
            ArrayList resultList = new ArrayList();
            IXMLDOMNodeList resultNodes = getHistoryNodeList();
            if (resultNodes != null)
            {
                foreach (IXMLDOMNode n in resultNodes)
                {
                    HistoryDetail resultEntry = new HistoryDetail();
                    resultEntry.CorrelationID = n.selectSingleNode("my:CorrelationID").text;
                    resultEntry.Description = n.selectSingleNode("my:Description").text;
                    resultEntry.ID = Int32.Parse(n.selectSingleNode("my:ID").text);
                    resultEntry.IsAccept = Boolean.Parse(n.selectSingleNode("my:IsAccept").text);
                    resultEntry.IssuedBy = n.selectSingleNode("my:IssuedBy").text;
                    // IssuedTo is the only field read when present and skipped when absent; in
                    // that case the entry's IssuedTo stays null.
                    IXMLDOMNode issuedToNode = n.selectSingleNode("my:IssuedTo");
                    if (issuedToNode != null)
                    {
                        resultEntry.IssuedTo = issuedToNode.text;
                    }
                    resultEntry.Operation = n.selectSingleNode("my:Operation").text;
                    resultEntry.Role = n.selectSingleNode("my:Role").text;
                    resultEntry.IsError = Boolean.Parse(n.selectSingleNode("my:IsError").text);
                    resultEntry.IsOrchestrationOp = Boolean.Parse(n.selectSingleNode("my:IsOrchestrationOp").text);
                    resultEntry.TimeGenerated = n.selectSingleNode("my:TimeGenerated").text;
                    resultEntry.UserName = n.selectSingleNode("my:UserName").text;
                    resultEntry.Comments = n.selectSingleNode("my:Comments").text;
                    resultList.Add(resultEntry);
                }
            }
            return resultList;
        }

        /// <summary>
        /// Returns an empty string both for a missing node, after showing
        /// MissingCorrelationTokenError, and for an empty token; OnLoad treats the two cases alike.
        /// </summary>
        private string getCorrelationID(IXMLDOMNode correlationTokenNode)
        {
            string CorrelationID = string.Empty;
            if (correlationTokenNode != null)
            {
                CorrelationID = correlationTokenNode.text;
            }
            else
            {
                MessageBox.Show(GetString.MissingCorrelationTokenError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return CorrelationID;
        }

        /// <summary>
        /// Returns false, with a message already shown, when either lookup throws or the message is
        /// checked out to another user; otherwise true. As a side effect it fills the userName
        /// field, which later history records and the submit file name rely on.
        /// </summary>
        private bool isCheckedOut(string xDocumentUri)
        {
            string checkoutUserName = string.Empty;

            try
            {
                userName = getUserName();
                Trace.WriteLine("userName: " + userName);

                // The checkout user name is only looked up for messages opened over http(s)
                if (xDocumentUri.ToLower(CultureInfo.InvariantCulture).StartsWith("http"))
                {
                    checkoutUserName = getCheckoutUserName(xDocumentUri);
                    Trace.WriteLine("checkoutUserName: " + checkoutUserName);
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(string.Format(GetString.WebServiceError, ex.Message), GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // The owner check applies only in the Unparsed role and only when a checkout name came
            // back, and the names compare case-insensitively. Example: a checkout user of X\a and
            // a current user of x\A pass, and an empty checkout name always passes.
            if (currentRole == BuiltInRole.Unparsed && checkoutUserName.Length > 0
                && checkoutUserName.ToLower(CultureInfo.InvariantCulture) != userName.ToLower(CultureInfo.InvariantCulture))
            {
                MessageBox.Show(GetString.MustBeCheckedOutError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Keeps the xml strings of the element children at load, in document order, so that an
        /// edit made in place later is seen.
        /// </summary>
        private ArrayList cacheSignatures(IXMLDOMNode signatures1Node)
        {
            ArrayList arrayList = new ArrayList();
            if (signatures1Node != null)
            {
                IXMLDOMNodeList nodeList = signatures1Node.selectNodes("*");
                foreach (IXMLDOMNode node in nodeList)
                {
                    arrayList.Add(node.xml);
                }
            }
            return arrayList;
        }

        /// <summary>
        /// Returns true, after showing an error, when the child count has changed by anything other
        /// than 0 or +1, or when any cached signature differs from the child at the same position.
        /// Example: 2 cached and 3 now passes the count check, then children 0 and 1 are compared;
        /// 2 cached and 4 now fails at once. An appended child is never compared, because the loop
        /// only walks the cached list.
        /// </summary>
        private bool signaturesModified(IXMLDOMNode signatures1Node, ArrayList signatures)
        {
            IXMLDOMNodeList nodeList = signatures1Node.selectNodes("*");
            if (signatures.Count != nodeList.length
                && signatures.Count + 1 != nodeList.length)
            {
                MessageBox.Show(GetString.SignaturesAddedRemovedError, 
                    GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return true;
            }

            int i = 0;
            foreach (string nodeXml in signatures)
            {
                // i walks nodeList in step with the cached list; the count check above ensures
                // nodeList has at least as many entries.
                IXMLDOMNode m = nodeList[i++];
                if (m.xml != nodeXml)
                {
                    MessageBox.Show(GetString.SignaturesModifiedError,
                        GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only when SubmitMessage returned empty and the submit history record was
        /// written. It first scans the history for an orchestration MRSRABORT entry; if it finds
        /// one, it still submits, suppresses the submit error box, deletes the inbox message itself
        /// and shows the abort description, and it leaves orchestrationAborted set for
        /// OnSubmitRequest.
        /// </summary>
        private bool submitMessage()
        {
            bool submitSuccess = false;
            string errorString = string.Empty;
            string haltString = string.Empty;

            // Reset on each submit so that a flag from an earlier attempt on the same form does
            // not carry over.
            orchestrationAborted = false;
            ArrayList historyList = new ArrayList();

            // Get the history list
            try
            {
                historyList = GetHistoryList();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(string.Format(GetString.WebServiceError, ex.Message), GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // Determine if the history indicates a previous orchstration abort
            foreach (HistoryDetail h in historyList)
            {
                // When several abort entries exist, the last one in list order supplies
                // haltString.
                if (h.Operation == HistoryOperation.MrsrAbort && h.IsOrchestrationOp)
                {
                    haltString = h.Description;
                    orchestrationAborted = true;
                }
            }

            // Call BizTalk to submit the document (call even if previously aborted
            // in case there was a submit error and the user needs to resubmit)
            {
                // Example: correlation ID abc, role Unparsed and user X\jo give
                // abc_Unparsed_X-jo.xml.
                string fileName = getFileName(correlationID, currentRole, userName);
                Trace.WriteLine("fileName: " + fileName);
                errorString = submitToBizTalk(fileName);
                if (errorString.Length == 0)
                {
                    try
                    {
                        submitSuccess = true;
                        addSubmitHistoryRecord();
                    }
                    catch (System.Exception ex)
                    {
                        MessageBox.Show(string.Format(GetString.WebServiceError, ex.Message), GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
                else if (orchestrationAborted == false)
                {
                    MessageBox.Show(errorString, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                // Cannot wait until after the OnSubmitRequest event since InfoPath will not let us
                if (orchestrationAborted)
                {
                    // Manually delete this message from inbox
                    bool deleteSuccess = false;
                    // deleteMessageInBasInbox reports a failed result itself as a warning; here
                    // only a thrown exception sets deleteSuccess to false, which adds a second
                    // message after the abort warning.
                    try
                    {
                        deleteMessageInBasInbox(xDocumentUri);
                        deleteSuccess = true;
                    }
                    catch (System.Exception)
                    {
                        deleteSuccess = false;
                    }

                    MessageBox.Show(string.Format(GetString.OrchestrationAbortError, haltString),
                        GetString.WarningTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);

                    // Let the user know there was a problem and to delete the message manually
                    if (deleteSuccess == false)
                    {
                        MessageBox.Show(GetString.CannotDeleteInboxMessageError,
                            GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }

                return submitSuccess;
            }
        }

        /// <summary>
        /// Succeeds when the first signed data block has exactly signatureCount + 1 signatures,
        /// where OnSubmitRequest passes the number of signatures1 children cached at load. If the
        /// count is off it calls Sign() once and checks again, and it then requires the last
        /// signature's certificate to be valid. Example: 0 cached and 0 present means Sign() is
        /// called; adding one signature passes on to the certificate check, while cancelling or
        /// adding two shows MustSignFormError.
        /// </summary>
        private bool signDocument(int signatureCount)
        {
            SignedDataBlock signedDataBlock = xDocument.SignedDataBlocks[0];
            bool result = signedDataBlock.Signatures.Count == (signatureCount + 1);
            if (result == false)
            {
                signedDataBlock.Sign();
                result = signedDataBlock.Signatures.Count == (signatureCount + 1);
                if (result == false)
                {
                    MessageBox.Show(GetString.MustSignFormError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }

            // The count here equals signatureCount + 1, which is at least 1, so there is always a
            // last signature to inspect.
            int lastSignatureIndex = signedDataBlock.Signatures.Count - 1;
            if (lastSignatureIndex >= 0)
            {
                Signature signature = signedDataBlock.Signatures[lastSignatureIndex];
                if (signature.Certificate.Status != XdCertificateStatus.xdCertificateStatusValid)
                {
                    MessageBox.Show(GetString.CertificateError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }

            return result;
        }

        /// <summary>
        /// Replacing backslashes with hyphens keeps a backslash out of the file name; correlation
        /// ID and role go in unchanged.
        /// </summary>
        private string getFileName(string correlationID, string currentRole, string userName)
        {
            // We need the user name in the file name in order to support Repair (by anyone) and 
            // Maintenance (by a system administrator) operations.
            return string.Format("{0}_{1}_{2}.xml", correlationID, currentRole, userName.Replace('\\', '-'));
        }

        /// <summary>
        /// Returns the server name from the passed URI which is assumed to be the form template file solution
        /// name that the current form instance was loaded from. The server name is used to correct the 
        /// serviceUrl address that the InfoPath connection manager wrote into the dataFormSolution element
        /// during publish.
        /// </summary>
        /// <param name="uri">The absolute path where InfoPath loaded the form template from.</param>
        /// <returns>The server name part.</returns>
        private string getServerName(string uri)
        {
            string[] uriParts = uri.Split('/');
            if (uriParts.Length < 3)
            {
                return string.Empty;
            }

            return uriParts[2];
        }

        private bool updateServiceUrl(WebServiceAdapter2 webServiceAdapter)
        {
            IXMLDOMDocument2 dom = xDocument.CreateDOM() as IXMLDOMDocument2;
            if (dom == null)
            {
                MessageBox.Show(GetString.DomCreateError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            dom.validateOnParse = false;
            dom.preserveWhiteSpace = false;
            dom.loadXML(webServiceAdapter.Operation);
            IXMLDOMNode serviceUrlNode = dom.documentElement.attributes.getNamedItem(OperationAttribute.ServiceUrl);
            if (serverName.Length > 0)
            {
                serviceUrlNode.text = serviceUrlNode.text.Replace("localhost", serverName);
            }
            if (isHttps)
            {
                serviceUrlNode.text = serviceUrlNode.text.Replace("http:", "https:");
            }
            webServiceAdapter.Operation = dom.xml;
            return true;
        }

        /// <summary>
        /// Each service helper starts here; a null return means an error box has already been shown
        /// and the helper should stop.
        /// </summary>
        private WebServiceAdapter2 getWebServiceAdapter(string adapterName)
        {
            WebServiceAdapter2 webServiceAdapter = xDocument.DataAdapters[adapterName] as WebServiceAdapter2;
            if (webServiceAdapter == null)
            {
                MessageBox.Show(string.Format(GetString.MissingAdapterError, adapterName), GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            if (!updateServiceUrl(webServiceAdapter))
            {
                return null;
            }
            return webServiceAdapter;
        }

        /// <summary>
        /// Sets SelectionNamespaces on the named data object's DOM so the helpers' dfs and ns3
        /// XPaths resolve; a null namespace string leaves the property as it was.
        /// </summary>
        private IXMLDOMDocument3 getDataObjectDom(string dataObjectName, string selectionNamespace)
        {
            IXMLDOMDocument3 dataObjectDom = (IXMLDOMDocument3)xDocument.DataObjects[dataObjectName].DOM;
            if (selectionNamespace != null)
            {
                dataObjectDom.setProperty("SelectionNamespaces", selectionNamespace);
            }
            return dataObjectDom;
        }

        /// <summary>
        /// Must run after Query: copies the first child of the adapter's OutputLocation, which the
        /// callers' XPaths expect to be the response element, into a new DOM and binds the given
        /// prefixes, Mrsr in every caller, so that the my: paths resolve.
        /// </summary>
        private IXMLDOMDocument2 getResponseDom(WebServiceAdapter2 webServiceAdapter, string selectionNamespace)
        {
            IXMLDOMDocument2 dom = xDocument.CreateDOM() as IXMLDOMDocument2;
            if (dom == null)
            {
                MessageBox.Show(GetString.DomCreateError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            dom.validateOnParse = false;
            dom.preserveWhiteSpace = false;
            dom.loadXML(webServiceAdapter.OutputLocation.firstChild.xml);
            dom.setProperty("SelectionNamespaces", selectionNamespace);
            return dom;
        }
    
        #region HistoryDetail
        /// <summary>
        /// Holds one history entry that GetHistoryList builds from a my:HistoryDetail node; ID and
        /// the three flags are parsed, and the other fields, TimeGenerated included, are kept as
        /// the text they arrive as.
        /// </summary>
        [Serializable]
        public class HistoryDetail
        {
            private string mCorrelationID;
            private string mDescription;
            private int mID;
            private bool mIsAccept;
            private bool mIsError;
            private string mIssuedBy;
            private string mIssuedTo;
            private string mOperation;
            private string mRole;
            private string mUserName;
            private bool mIsOrchestrationOp;
            private string mTimeGenerated;
            private string mComments;

            public string CorrelationID
            {
                get { return mCorrelationID; }
                set { mCorrelationID = value; }
            }

            public string Description
            {
                get { return mDescription; }
                set { mDescription = value; }
            }

            public int ID
            {
                get { return mID; }
                set { mID = value; }
            }

            public bool IsAccept
            {
                get { return mIsAccept; }
                set { mIsAccept = value; }
            }

            public bool IsError
            {
                get { return mIsError; }
                set { mIsError = value; }
            }

            public string IssuedBy
            {
                get { return mIssuedBy; }
                set { mIssuedBy = value; }
            }

            public string IssuedTo
            {
                get { return mIssuedTo; }
                set { mIssuedTo = value; }
            }

            public string Operation
            {
                get { return mOperation; }
                set { mOperation = value; }
            }

            public string Role
            {
                get { return mRole; }
                set { mRole = value; }
            }

            public string UserName
            {
                get { return mUserName; }
                set { mUserName = value; }
            }

            public bool IsOrchestrationOp
            {
                get { return mIsOrchestrationOp; }
                set { mIsOrchestrationOp = value; }
            }

            public string TimeGenerated
            {
                get { return mTimeGenerated; }
                set { mTimeGenerated = value; }
            }

            public string Comments
            {
                get { return mComments; }
                set { mComments = value; }
            }

            public override string ToString()
            {
                return string.Format(
                    "Id = {0}, Operation = {1}, Role = {2}, CorrelationID = {3}, UserName = {4}, " +
                    "IsAccept = {5}, IsError = {6}, IssuedBy = {7}, Issuedto = {8}, IsOrchestrationOp = {9}, " + 
                    "TimeGenerated = {10}, Comments = {11}",
                    ID, Operation, Role, CorrelationID, UserName, IsAccept, IsError, IssuedBy, IssuedTo,
                    IsOrchestrationOp, TimeGenerated, Comments);
            }
        }
        #endregion

        #region BicDetail
        /// <summary>
        /// Holds one my:BicDetail result built by GetBicList; every field is copied as text, with
        /// no parsing.
        /// </summary>
        [Serializable]
        public class BicDetail
        {
            private string mAddress;
            private string mBic;
            private string mBranch;
            private string mCity;
            private string mChips;
            private string mCountry;
            private string mFlag;
            private string mInstitution;
            private string mLocation;
            private string mNatId;
            private string mSubtype;
            private string mTag;
            private string mZipCode;

            public string Address
            {
                get { return mAddress; }
                set { mAddress = value; }
            }

            public string Bic
            {
                get { return mBic; }
                set { mBic = value; }
            }

            public string Branch
            {
                get { return mBranch; }
                set { mBranch = value; }
            }

            public string Chips
            {
                get { return mChips; }
                set { mChips = value; }
            }

            public string City
            {
                get { return mCity; }
                set { mCity = value; }
            }

            public string Country
            {
                get { return mCountry; }
                set { mCountry = value; }
            }

            public string Flag
            {
                get { return mFlag; }
                set { mFlag = value; }
            }

            public string Institution
            {
                get { return mInstitution; }
                set { mInstitution = value; }
            }

            public string Location
            {
                get { return mLocation; }
                set { mLocation = value; }
            }

            public string NatId
            {
                get { return mNatId; }
                set { mNatId = value; }
            }

            public string Subtype
            {
                get { return mSubtype; }
                set { mSubtype = value; }
            }

            public string Tag
            {
                get { return mTag; }
                set { mTag = value; }
            }

            public string ZipCode
            {
                get { return mZipCode; }
                set { mZipCode = value; }
            }

            /// <summary>
            /// Shows five of the thirteen fields: institution, BIC, branch, location and country.
            /// </summary>
            public override string ToString()
            {
                return string.Format(
                    "Institution = {0}, BIC = {1}, Branch = {2}, Location = {3}, Country = {4}",
                    Institution, Bic, Branch, Location, Country);
            }
        }
        #endregion

        #region MrsrRole
        /// <summary>
        /// Pairs a role name with a capability string; both are plain settable properties with no
        /// checks.
        /// </summary>
        [Serializable]
        public class MrsrRole
        {
            private string mName;
            private string mCapability;

            public string Name
            {
                get { return mName; }
                set { mName = value; }
            }

            public string Capability
            {
                get { return mCapability; }
                set { mCapability = value; }
            }

            public override string ToString()
            {
                return string.Format("Name = {0}, Capability = {1}", Name, Capability);
            }
        }
        #endregion
	}
}

/*
 * Runs inside an InfoPath form as the code behind one MT992 message in a workflow of roles that
 * create, repair, verify or approve it. OnLoad works out the server, the user's role, the
 * correlation token and a cache of the current signatures, and may refuse the open. OnSaveRequest
 * and OnSubmitRequest rely on those fields later in the session. Every service call goes through
 * getWebServiceAdapter, which points a form adapter at the current server; the caller then fills a
 * data object DOM, runs Query and reads the reply through getResponseDom. Public members give
 * other form code the user, role, message XML, errors, history and BIC lookups.
 */
namespace MT992
{
    using System;
    using System.Diagnostics;
    using System.Windows.Forms;
    using System.Collections;
    using System.Globalization;
    using Microsoft.Office.Interop.InfoPath.SemiTrust;
    using System.Text;
    using System.Text.RegularExpressions;

    // The prefixes declared here are the ones that XPath on xDocument.DOM uses, such as ns1 and
    // ns0 in OnLoad and OnSaveRequest, so a prefix that is removed here breaks those queries.
    [InfoPathNamespace("xmlns:my=\"http://schemas.microsoft.com/office/infopath/2003/myXSD/2004-06-29T20-04-55\" xmlns:xsf=\"http://schemas.microsoft.com/office/infopath/2003/solutionDefinition\" xmlns:msxsl=\"urn:schemas-microsoft-com:xslt\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xdUtil=\"http://schemas.microsoft.com/office/infopath/2003/xslt/Util\" xmlns:xdXDocument=\"http://schemas.microsoft.com/office/infopath/2003/xslt/xDocument\" xmlns:xdMath=\"http://schemas.microsoft.com/office/infopath/2003/xslt/Math\" xmlns:xdDate=\"http://schemas.microsoft.com/office/infopath/2003/xslt/Date\" xmlns:xd=\"http://schemas.microsoft.com/office/infopath/2003\" xmlns:b=\"http://schemas.microsoft.com/BizTalk/2003\" xmlns:ns1=\"http://schemas.microsoft.com/BizTalk/Solutions/FinancialServices/SWIFT/EnvelopeMT992\" xmlns:ns0=\"http://schemas.microsoft.com/BizTalk/Solutions/FinancialServices/SWIFT/Category9/MT992\" xmlns:ns2=\"http://schemas.microsoft.com/BizTalk/Solutions/FinancialServices/SWIFT/BaseTypes\" xmlns:a4s0=\"http://schemas.microsoft.com/BizTalk/Solutions/FinancialServices/SWIFT/DataTypes\" xmlns:schemaEditorExtension=\"http://schemas.microsoft.com/BizTalk/2003/SchemaEditorExtensions\" xmlns:dfs=\"http://schemas.microsoft.com/office/infopath/2003/dataFormSolution\" xmlns:tns=\"http://microsoft.com/webservices/Solutions/FinancialServices/SWIFT/History\" xmlns:ns3=\"http://microsoft.com/webservices/Solutions/FinancialServices/SWIFT/MRSR\" xmlns:mime=\"http://schemas.xmlsoap.org/wsdl/mime/\" xmlns:tm=\"http://microsoft.com/wsdl/mime/textMatching/\" xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:soap=\"http://schemas.xmlsoap.org/wsdl/soap/\" xmlns:http=\"http://schemas.xmlsoap.org/wsdl/http/\" xmlns:wsdl=\"http://schemas.xmlsoap.org/wsdl/\" xmlns:ns4=\"http://schemas.microsoft.com/A4SWIFT/MRSRPropertySchema\" xmlns:ns5=\"http://www.microsoft.com/BizTalk/KwTpm\"")]
    public class MT992
    {
        // Start of every query path inside a data object DOM. The dfs and ns3 prefixes only
        // resolve after getDataObjectDom has set the FormAndMrsr selection namespaces on that DOM.
        private const string baseQueryXPath = "/dfs:myFields/dfs:queryFields/";

        private Microsoft.Office.Interop.InfoPath.SemiTrust.XDocument xDocument;
        private Microsoft.Office.Interop.InfoPath.SemiTrust.Application application;
        // True when the submission accepts the message. OnLoad sets it to true for the Create
        // capability, and the submit dialog sets it for other roles. It is then sent to the submit
        // service and written to the submit history record.
        private bool isAccept;
        // Set only by getCorrelationID, for a document whose token is empty and which has no
        // signatures. getCurrentRole reads it to pick the first role with the Create capability
        // instead of parsing the folder path.
        private bool isCreate;
        private bool isHttps;
        private string correlationID;
        private string userName;
        private string serverName;
        private string department;
        // Role name that is shown, sent to services and used in file names. It can also hold the
        // Offline or Unknown marker, which getCurrentRole then stores in roleCapability as well.
        private string currentRole;
        // Capability of the current role as text from the role service, or one of the BuiltInRole
        // markers. Most branches in this class decide on this value.
        private string roleCapability;
        private MrsrRole[] roles;
        private string xDocumentUri;
        private string xSolutionUri;
        // Outer XML of each child of the signatures1 node as it was at load time, in document
        // order. signaturesModified compares the nodes against it, position by position, before a
        // submit.
        private ArrayList signatures;
        private IXMLDOMNode signatures1Node;
        private IXMLDOMNode modifiedMessageNode;
        private IXMLDOMNode originalMessageNode;
        private IXMLDOMNode errorsNode;
        // Both values are recomputed from the history list at the start of each submit attempt.
        // They are only meaningful during and after OnSubmitRequest.
        private bool orchestrationAborted;
        private int loopbackIteration;
        // Last error text from validation or submission. ErrorsXml returns it in preference to the
        // stored Errors node whenever it is not empty.
        private string submitErrors = string.Empty;
        // Marker correlation ID for a document opened offline without a token.
        // addBasicHistoryRecord compares against it and skips writing history.
        private string noCorrelationIDText = "[none]";

        // Begin initialized by InfoPath.  DO NOT MODIFY THIS CODE!!

        public void _Startup(Microsoft.Office.Interop.InfoPath.SemiTrust.Application app, Microsoft.Office.Interop.InfoPath.SemiTrust.XDocument doc)
        {
            this.xDocument = doc;
            this.application = app;
			
			// Starting with an empty array lets getCurrentRole loop over roles even when
			// getRoleList throws in OnLoad and never replaces it.
			roles = new MrsrRole[0];
            currentRole = string.Empty;
			correlationID = string.Empty;
			userName = string.Empty;
            serverName = string.Empty;
            orchestrationAborted = false;
            loopbackIteration = 0;
            isCreate = false;
            isHttps = false;
        }

        public void _Shutdown()
        {
        }

        // End initialized by InfoPath.  DO NOT MODIFY THIS CODE!!

        [InfoPathEventHandler(EventType=InfoPathEventType.OnLoad)]
        public void OnLoad(Microsoft.Office.Interop.InfoPath.SemiTrust.DocReturnEvent e)
        {
            // Any branch that sets e.ReturnStatus to false stops the form from opening. The order
            // of steps matters. getCorrelationID sets isCreate before getCurrentRole reads it.
            // isCheckedOut fills userName before the open history record uses it.
            Trace.WriteLine("enter::OnLoad");

            xSolutionUri = xDocument.Solution.URI;
            xDocumentUri = xDocument.URI;

            serverName = getServerName(xSolutionUri);
            Trace.WriteLine("serverName: " + serverName);
            if (serverName.Length == 0)
            {
                MessageBox.Show(GetString.CannotGetServerNameError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                e.ReturnStatus = false;
                return;
            }

            // When this is set, updateServiceUrl rewrites each adapter URL from http: to https:,
            // so the service calls use the same scheme as the form.
            isHttps = xSolutionUri.ToLower(CultureInfo.InvariantCulture).StartsWith("https");

            string documentElementNodeName = xDocument.DOM.documentElement.nodeName;
            Trace.WriteLine("documentElementNodeName: " + documentElementNodeName);
            // These selections return null when an element is absent. A missing CorrelationToken
            // then leaves correlationID empty, which is handled below.
            this.signatures1Node = xDocument.DOM.selectSingleNode("/" + documentElementNodeName + "/ns1:signatures1");
            IXMLDOMNode correlationTokenNode = xDocument.DOM.selectSingleNode("/" + documentElementNodeName + "/ns1:CorrelationToken");
            this.modifiedMessageNode = xDocument.DOM.selectSingleNode("/" + documentElementNodeName + "/ns1:ModifiedMessage/ns0:*");
            this.originalMessageNode = xDocument.DOM.selectSingleNode("/" + documentElementNodeName + "/ns1:OriginalMessage");
            this.errorsNode = xDocument.DOM.selectSingleNode("/" + documentElementNodeName + "/ns1:Errors");

            this.correlationID = getCorrelationID(correlationTokenNode);
            Trace.WriteLine("correlationID: " + this.correlationID);

            try
            {
                // A failed role lookup only shows a message. roles stays the empty array from
                // _Startup, so for an http location getCurrentRole finds no match and the open is
                // refused below.
                roles = getRoleList();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(GetString.WebServiceError, ex.Message), GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            currentRole = getCurrentRole(xDocumentUri, roles);
            Trace.WriteLine("currentRole: " + currentRole);

            // An offline document without a token gets the "[none]" marker and can still open. For
            // an online role, an empty ID is an error, and the check that follows refuses the
            // open.
            if (this.correlationID.Length == 0)
            {                
                if (this.roleCapability == BuiltInRole.Offline)
                {
                    this.correlationID = noCorrelationIDText;
                }
                else
                {
                    MessageBox.Show(GetString.MissingCorrelationTokenError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            if (this.currentRole == BuiltInRole.Unknown || this.correlationID.Length == 0)
            {
                e.ReturnStatus = false;
                return;
            }

            // Cached before any change the user can make, so that OnSubmitRequest can detect
            // signatures that were altered or removed during the session.
            this.signatures = cacheSignatures(signatures1Node);
            Trace.WriteLine("signatures.Count: " + signatures.Count);

            // If the file is not checked out return false to prevent open.
            if (!isCheckedOut(xDocumentUri))
            {
                e.ReturnStatus = false;
                return;
            }

            // Create roles never see the submit dialog, so they start as accepting and write no
            // open history record. Other roles start as not accepting until the dialog answers.
            if (this.roleCapability == Capability.Create)
            {
                this.isAccept = true;
            }
            else
            {
                try
                {
                    addOpenHistoryRecord();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format(GetString.WebServiceError, ex.Message), GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                this.isAccept = false;
            }


            // The reply to this query is left in the adapter and not read here. A failure only
            // blocks the open for the Create capability; other roles still open after the message.
            try
            {
                getLTIdentifierList();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(GetString.WebServiceError, ex.Message), GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                if (this.roleCapability == Capability.Create)
                {
                    e.ReturnStatus = false;
                }
            }

            Trace.WriteLine("exit::OnLoad");
        }

        [InfoPathEventHandler(EventType=InfoPathEventType.OnSaveRequest)]
        public void OnSaveRequest(Microsoft.Office.Interop.InfoPath.SemiTrust.SaveEvent e)
        {
            Trace.WriteLine("enter::OnSaveRequest");

            // Plain Save is allowed for every role, but Save As only for the Create capability.
            // Any other Save As only shows an error.
            if (!e.IsSaveAs || (e.IsSaveAs && this.roleCapability == Capability.Create))
            {
                // For Create, the token is blanked in the saved file and put back in memory after
                // the save. A saved file with an empty token and no signatures gets a fresh GUID
                // from getCorrelationID the next time it is opened.
                IXMLDOMNode correlationTokenNode = xDocument.DOM.selectSingleNode("/" + xDocument.DOM.documentElement.nodeName + "/ns1:CorrelationToken");
                bool resetCorrelationID = (correlationTokenNode != null) && (this.roleCapability == Capability.Create);
                if (resetCorrelationID)
                {
                    correlationTokenNode.text = string.Empty;
                }

                // When set to TRUE indicates that the save operation was cancelled.  Default is FALSE.
                try
                {
                    // A failing save only shows its message. The token is still restored and the
                    // save history record is still attempted.
                    e.IsCancelled = e.PerformSaveOperation();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                if (resetCorrelationID)
                {
                    correlationTokenNode.text = this.correlationID;
                }

                try
                {
                    // addBasicHistoryRecord skips this for the offline "[none]" ID. A failing
                    // service call only shows a message and does not undo the save.
                    addSaveHistoryRecord();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format(GetString.WebServiceError, ex.Message), GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                MessageBox.Show(GetString.CannotSaveAsNonCreateError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Set to TRUE if the event was sucessfully handled and InfoPath should shutdown.  Default is FALSE.
            e.ReturnStatus = true;

            Trace.WriteLine("exit::OnSaveRequest");
        }

        [InfoPathEventHandler(EventType=InfoPathEventType.OnSubmitRequest)]
        public void OnSubmitRequest(Microsoft.Office.Interop.InfoPath.SemiTrust.DocReturnEvent e)
        {
            // Submitting goes in stages: an offline check, a signature integrity check, history
            // scan, the accept or reject dialog, validation, signing, submission, and then
            // deleting the inbox message. The four local flags carry the decisions from one stage
            // to the next. ReturnStatus becomes true only after a submit that succeeded or an
            // abort.
            Trace.WriteLine("enter::OnSubmit");

            bool proceed = false;
            bool deleteInboxMessage = false;
            bool submitError = false;
            bool cancelSubmission = false;

            // A document opened from a non-http location has the Offline role and leaves here
            // without setting ReturnStatus.
            if (this.currentRole == BuiltInRole.Offline)
            {
                MessageBox.Show(GetString.CannotSubmitOfflineError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Check for modified signatures.
            if (signaturesModified(signatures1Node, this.signatures))
            {
                // signaturesModified has already shown which kind of change it found, so the
                // submit stops without another message.
                return;
            }

            string orchestrationAbortReason = string.Empty;
            this.orchestrationAborted = false;
            ArrayList historyList = new ArrayList();
            try
            {
                // GetHistoryList throws when the query fails, with a WebServiceDown message. It
                // also throws when an ID or flag in a record cannot be parsed. In both cases the
                // submit stops after the message.
                historyList = GetHistoryList();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(GetString.WebServiceError, ex.Message), GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Each earlier Submit record raises loopbackIteration, which getFileName adds to the
            // file name, so later submissions do not reuse an earlier name. An orchestration
            // MRSRABORT record turns on the abort path, and when there are several, the last one's
            // description is kept. The count starts again at each submit attempt.
            this.loopbackIteration = 0;
            // For example, records Open, Submit, Save, Submit give a loopbackIteration of 2, so
            // the next file name ends in "2.xml".
            foreach(HistoryDetail historyDetail in historyList)
            {
                if (historyDetail.Operation == HistoryOperation.Submit)
                {
                    this.loopbackIteration++;
                }
                if (historyDetail.Operation == HistoryOperation.MrsrAbort
                   && historyDetail.IsOrchestrationOp)
                {
                    orchestrationAbortReason = historyDetail.Description;
                    this.orchestrationAborted = true;
                }
            }

            // In the dialog, Yes accepts and No rejects; with No, proceed is true and validation
            // is skipped. Cancel stops the submit. For Create, isAccept keeps its OnLoad value of
            // true, and proceed depends only on validation.
            if (this.roleCapability != Capability.Create)
            {
                SubmitDialog dlg = new SubmitDialog();
                DialogResult result = dlg.ShowDialog();
                this.isAccept = (result == DialogResult.Yes);
                cancelSubmission = (result == DialogResult.Cancel);
                if (!cancelSubmission)
                {
                    proceed = true;
                }
            }

            // Validation runs only for an accepted submission without an orchestration abort. A
            // rejection or an abort goes straight on to signing and submission.
            if (!cancelSubmission && !this.orchestrationAborted && this.isAccept)
            {
                // Call Web service to schema validate and BRE the message.
                try
                {
                    this.submitErrors = string.Empty;
                    this.submitErrors = callValidateMessage();
                    // callValidateMessage returns text from the service, or a fixed error string
                    // when the call fails. Text containing "<SWIFT_ERROR>" is a failed validation,
                    // any other text a failed call; only an empty result lets the submit go ahead.
                    if (this.submitErrors.IndexOf("<SWIFT_ERROR>") >= 0)
                    {
                        // The "<SWIFT_ERROR>" text stays in submitErrors, so ErrorsXml gives it to
                        // the Errors pane, which the message tells the user to refresh.
                        MessageBox.Show(GetString.BreErrorOnSubmitError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        proceed = false;
                    }
                    else if (this.submitErrors.Length > 0)
                    {
                        MessageBox.Show(this.submitErrors, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        // The text of a failed call is shown but not kept, so ErrorsXml falls back
                        // to the Errors node stored in the document.
                        this.submitErrors = string.Empty;
                        proceed = false;
                    }
                    else
                    {
                        proceed = true;
                        // The empty element does not contain "<SWIFT_ERROR>" but is not empty
                        // either, so ErrorsXml returns it in place of the old Errors node.
                        // submitMessage overwrites it if submission follows.
                        this.submitErrors = "<SWIFT_ERROR/>";
                    }
                }
                catch (Exception ex)
                {
                    // callValidateMessage catches its own query failures. This handler covers
                    // other exceptions thrown while the request is built.
                    MessageBox.Show(string.Format(GetString.WebServiceError, ex.Message), GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            // Signing and submission run when the user did not cancel and validation passed, the
            // user rejected the message, or the orchestration aborted.
            if (!cancelSubmission && (proceed || this.orchestrationAborted))
            {
                // The count is the number of signatures cached at load, so signDocument expects
                // exactly one new signature on the document.
                if (!signDocument(this.signatures.Count))
                {
                    cancelSubmission = true;
                }
                else if (submitMessage())
                {
                    // Marks the submitted document as unchanged before the inbox copy is removed.
                    this.xDocument.SetDirty(false);

                    // Delete current user message.
                    try
                    {
                        // MRSR_CREATE: Don't delete created message.
                        if(this.roleCapability != Capability.Create)
                        {
                            deleteMessageInBasInbox(this.xDocumentUri);
                            // This flag only feeds the abort warning below, which reports when the
                            // inbox message was not deleted.
                            deleteInboxMessage = true;
                        }

                        if (!this.orchestrationAborted)
                        {
                            MessageBox.Show(GetString.SuccessfulSubmit, GetString.SubmitTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                            e.ReturnStatus = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // After an orchestration abort, a failing delete does not end the handler.
                        // The abort warning below still appears, followed by the message that the
                        // inbox copy remains.
                        if (!this.orchestrationAborted)
                        {
                            MessageBox.Show(string.Format(GetString.WebServiceError, ex.Message), GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                    }
                }
                else
                {
                    submitError = true;
                }

                // On the abort path the success message is skipped. The reason from the history
                // record is shown as a warning, and the form is still cleared and the handler
                // reported as successful.
                if (!cancelSubmission && !submitError && this.orchestrationAborted)
                {
                    MessageBox.Show(string.Format(GetString.OrchestrationAbortError, orchestrationAbortReason), GetString.WarningTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    if (!deleteInboxMessage)
                    {
                        MessageBox.Show(GetString.CannotDeleteInboxMessageError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    this.xDocument.SetDirty(false);
                    e.ReturnStatus = true;
                }
            }

            Trace.WriteLine("exit::OnSubmit");
        }

        // Sends the whole form DOM, the file name, the role and the accept flag to the submit
        // service. It returns empty text on success and the service's result text otherwise. A
        // failed query returns the exception message, and a missing adapter or reply DOM returns
        // FatalError.
        private string submitToBizTalk(string fileName)
        {
            WebServiceAdapter2 wsAdapter = getWebServiceAdapter(DataAdapterName.SubmitMessage);
            if (wsAdapter == null) return GetString.FatalError;

            // An orchestration abort forces the request to reject, whatever the dialog answered.
            // This local shadows the field of the same name.
            bool isAccept = this.isAccept && !this.orchestrationAborted;

            string selectionNamepace = SelectionNamespace.FormAndMrsr;
            IXMLDOMDocument3 dataObjectDom = getDataObjectDom(DataObjectName.SubmitMessage, selectionNamepace);
            dataObjectDom.selectSingleNode(baseQueryXPath + "ns3:SubmitMessage/ns3:messageXml").text = xDocument.DOM.xml;
            dataObjectDom.selectSingleNode(baseQueryXPath + "ns3:SubmitMessage/ns3:messageFileName").text = fileName;
            dataObjectDom.selectSingleNode(baseQueryXPath + "ns3:SubmitMessage/ns3:role").text = currentRole;
            // bool.ToString gives "True" or "False"; lowercasing it gives the "true" or "false"
            // form of an XML boolean.
            dataObjectDom.selectSingleNode(baseQueryXPath + "ns3:SubmitMessage/ns3:isAccept").text = isAccept.ToString().ToLower(CultureInfo.InvariantCulture);

            try
            {
                wsAdapter.Query();
                // The reply is read with the Mrsr mapping, where my: is bound to the service
                // namespace, not the ns3 mapping used to fill the request.
                selectionNamepace = SelectionNamespace.Mrsr;
                IXMLDOMDocument2 submitMessageResponse = getResponseDom(wsAdapter, selectionNamepace);
                if (submitMessageResponse == null) return GetString.FatalError;
                IXMLDOMNode resultNode = submitMessageResponse.selectSingleNode("/my:SubmitMessageResponse/my:SubmitMessageResult");
                if (resultNode.text.Length == 0)
                {
                    Trace.WriteLine("Submitted to BizTalk");
                }
                return resultNode.text;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

        }

        // Deletes the inbox message at the document URI. When the adapter is missing, it returns
        // silently after getWebServiceAdapter's message. A missing reply DOM or any result text
        // shows a warning. Exceptions from Query pass to the caller.
        private void deleteMessageInBasInbox(string xDocumentUri)
        {
            WebServiceAdapter2 wsAdapter = getWebServiceAdapter(DataAdapterName.DeleteMessage);
            if (wsAdapter == null) return;

            string selectionNamepace = SelectionNamespace.FormAndMrsr;
            IXMLDOMDocument3 dataObjectDom = getDataObjectDom(DataObjectName.DeleteMessage, selectionNamepace);
            dataObjectDom.selectSingleNode(baseQueryXPath + "ns3:DeleteMessage/ns3:messagePath").text = xDocumentUri;

            wsAdapter.Query();

            selectionNamepace = SelectionNamespace.Mrsr;
            IXMLDOMDocument2 deleteMessageResponse = getResponseDom(wsAdapter, selectionNamepace);
            if (deleteMessageResponse == null)
            {
                MessageBox.Show(GetString.UnableToDeleteInboxMessageError, GetString.WarningTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            IXMLDOMNode deleteMessageResult = deleteMessageResponse.selectSingleNode("/my:DeleteMessageResponse/my:DeleteMessageResult");
            if (deleteMessageResult.text.Length > 0)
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

        // Writes one history record with the operation, role, correlation ID and user name. It is
        // skipped for the offline "[none]" ID, so a document opened offline without a token writes
        // no history. Query exceptions pass to the callers, which show them.
        private void addBasicHistoryRecord(string operation)
        {
            if (this.correlationID == this.noCorrelationIDText) return;

            WebServiceAdapter2 wsAdapter = getWebServiceAdapter(DataAdapterName.AddBasicHistoryRecord);
            if (wsAdapter == null) return;

            string selectionNamepace = SelectionNamespace.FormAndMrsr;
            IXMLDOMDocument3 dataObjectDom = getDataObjectDom(DataObjectName.AddBasicHistoryRecord, selectionNamepace);
            IXMLDOMNode dataItemNode = dataObjectDom.selectSingleNode(baseQueryXPath + "ns3:AddBasicHistoryRecord");
            dataItemNode.selectSingleNode("ns3:operation").text = operation;
            dataItemNode.selectSingleNode("ns3:role").text = currentRole;
            dataItemNode.selectSingleNode("ns3:correlationId").text = this.correlationID;
            dataItemNode.selectSingleNode("ns3:userName").text = this.userName;

            wsAdapter.Query();

            Trace.WriteLine(string.Format("{0} history record written", operation));
        }

        private void addSubmitHistoryRecord()
        {
            string issuedTo = string.Empty;
            string issuedBy = string.Empty;
            string message = string.Empty;
            // Takes the last signature on the first signed data block. After signDocument that is
            // the signature just added. With no signatures, issuer, subject and comment stay
            // empty.
            SignedDataBlock dataBlock = xDocument.SignedDataBlocks[0];
            int length = dataBlock.Signatures.Count;
            if (length > 0)
            {
                int ndx = length-1;
                Signature signature = dataBlock.Signatures[ndx];
                issuedTo = signature.Certificate.IssuedTo;
                issuedBy = signature.Certificate.IssuedBy;
                message = signature.Comment;
            }

            WebServiceAdapter2 wsAdapter = getWebServiceAdapter(DataAdapterName.AddSubmitHistoryRecord);
            if (wsAdapter == null) return;

            string selectionNamepace = SelectionNamespace.FormAndMrsr;
            IXMLDOMDocument3 dataObjectDom = getDataObjectDom(DataObjectName.AddSubmitHistoryRecord, selectionNamepace);
            IXMLDOMNode dataItemNode = dataObjectDom.selectSingleNode(baseQueryXPath + "ns3:AddSubmitHistoryRecord");
            dataItemNode.selectSingleNode("ns3:operation").text = HistoryOperation.Submit;
            dataItemNode.selectSingleNode("ns3:role").text = currentRole;
            dataItemNode.selectSingleNode("ns3:correlationId").text = this.correlationID;
            dataItemNode.selectSingleNode("ns3:userName").text = this.userName;
            dataItemNode.selectSingleNode("ns3:isAccept").text = this.isAccept.ToString().ToLower(CultureInfo.InvariantCulture);
            dataItemNode.selectSingleNode("ns3:issuedBy").text = issuedBy;
            dataItemNode.selectSingleNode("ns3:issuedTo").text = issuedTo;
            dataItemNode.selectSingleNode("ns3:comments").text = message;

            wsAdapter.Query();

            Trace.WriteLine(string.Format("Submit history record written ({0})", (this.isAccept) ? "accepted" : "rejected"));
        }

        // Returns the roles defined on the server. A missing adapter, reply DOM or node list gives
        // an empty array, and a failed query throws to OnLoad.
        private MrsrRole[] getRoleList()
        {
            WebServiceAdapter2 wsAdapter = getWebServiceAdapter(DataAdapterName.GetRoleList);
            if (wsAdapter == null) return new MrsrRole[0];

            wsAdapter.Query();

            string selectionNamepace = SelectionNamespace.Mrsr;
            IXMLDOMDocument2 getRoleListResponse = getResponseDom(wsAdapter, selectionNamepace);
            if (getRoleListResponse == null)
            {
                return new MrsrRole[0];
            }

            int ndx = 0;
            IXMLDOMNodeList roleNodes = getRoleListResponse.selectNodes("/my:GetRoleListResponse/my:GetRoleListResult/my:MrsrRole");
            if (roleNodes != null)
            {
                // The array is sized to the node count and filled in document order, so the roles
                // keep the service's order. getCurrentRole's first match depends on this order.
                MrsrRole[] list = new MrsrRole[roleNodes.length];
                foreach (IXMLDOMNode role in roleNodes)
                {
                    list[ndx] = new MrsrRole();
                    list[ndx].Name = role.selectSingleNode("my:Name").text;
                    list[ndx].Capability = role.selectSingleNode("my:Capability").text;
                    ndx++;
                }

                return list;
            }

            return new MrsrRole[0];
        }

        // Asks the service which user has the document at this path checked out. It returns an
        // empty string when the adapter or reply DOM is missing.
        private string getCheckoutUserName(string xDocumentUri)
        {
            WebServiceAdapter2 wsAdapter = getWebServiceAdapter(DataAdapterName.GetCheckoutUserName);
            if (wsAdapter == null)  return string.Empty;

            string selectionNamepace = SelectionNamespace.FormAndMrsr;
            IXMLDOMDocument3 dataObjectDom = getDataObjectDom(DataObjectName.GetCheckoutUserName, selectionNamepace);
            dataObjectDom.selectSingleNode(baseQueryXPath + "ns3:GetCheckoutUserName/ns3:messagePath").text = xDocumentUri;

            wsAdapter.Query();

            selectionNamepace = SelectionNamespace.Mrsr;
            IXMLDOMDocument2 getCheckoutUserNameResponse = getResponseDom(wsAdapter, selectionNamepace);
            if (getCheckoutUserNameResponse == null) return string.Empty;

            IXMLDOMNode userName = getCheckoutUserNameResponse.selectSingleNode("/my:GetCheckoutUserNameResponse/my:GetCheckoutUserNameResult");
            return userName.text;
        }

        // Asks the service for the current user's name. It returns an empty string when the
        // adapter or reply DOM is missing, and a failed query throws to isCheckedOut.
        private string getUserName()
        {
            WebServiceAdapter2 wsAdapter = getWebServiceAdapter(DataAdapterName.GetUserName);
            if (wsAdapter == null) return string.Empty;

            wsAdapter.Query();

            string selectionNamepace = SelectionNamespace.Mrsr;
            IXMLDOMDocument2 getUserNameResponse = getResponseDom(wsAdapter, selectionNamepace);
            if (getUserNameResponse == null) return string.Empty;
            IXMLDOMNode userName = getUserNameResponse.selectSingleNode("/my:GetUserNameResponse/my:GetUserNameResult");
            return userName.text;
        }

        // Runs the query only. The reply is left in the adapter's output and is not read here, and
        // a failed query throws to OnLoad.
        private void getLTIdentifierList()
        {
            WebServiceAdapter2 wsAdapter = getWebServiceAdapter(DataAdapterName.GetLTIdentifierList);
            if (wsAdapter == null) return;

            wsAdapter.Query();
        }

        // Queries the BIC directory with the three filter values. It returns null when there is no
        // adapter or reply DOM. A query exception is replaced by an ApplicationException carrying
        // the WebServiceDown text, so the caller sees that text and not the original message.
        private IXMLDOMNodeList getBicNodeList(string bic, string institution, string country)
        {
            WebServiceAdapter2 wsAdapter = getWebServiceAdapter(DataAdapterName.GetBicList);
            if (wsAdapter == null) return null;

            string selectionNamepace = SelectionNamespace.FormAndMrsr;
            IXMLDOMDocument3 dataObjectDom = getDataObjectDom(DataObjectName.GetBicList, selectionNamepace);
            IXMLDOMNode queryDataItem = dataObjectDom.selectSingleNode(baseQueryXPath + "ns3:GetBicList");
            queryDataItem.selectSingleNode("ns3:bic").text = bic;
            queryDataItem.selectSingleNode("ns3:institution").text = institution;
            queryDataItem.selectSingleNode("ns3:country").text = country;

            try
            {
                wsAdapter.Query();
            }
            catch (System.Exception)
            {
                throw new System.ApplicationException(GetString.WebServiceDown);
            }

            selectionNamepace = SelectionNamespace.Mrsr;
            IXMLDOMDocument2 getBicListResponse = getResponseDom(wsAdapter, selectionNamepace);
            if (getBicListResponse == null) return null;

            IXMLDOMNodeList bicDetailNodes = getBicListResponse.selectNodes("/my:GetBicListResponse/my:GetBicListResult/my:BicDetail");
			return bicDetailNodes;
		}
			
        // Fetches the history records for this correlation ID. It returns null when there is no
        // adapter or reply DOM, and reports query failures in the same way as getBicNodeList.
        private IXMLDOMNodeList getHistoryNodeList()
        {
            WebServiceAdapter2 wsAdapter = getWebServiceAdapter(DataAdapterName.GetHistoryList);
            if (wsAdapter == null) return null;

            string selectionNamepace = SelectionNamespace.FormAndMrsr;
            IXMLDOMDocument3 dataObjectDom = getDataObjectDom(DataObjectName.GetHistoryList, selectionNamepace);
            dataObjectDom.selectSingleNode(baseQueryXPath + "ns3:GetHistoryList/ns3:correlationId").text = this.correlationID;

            try
            {
                wsAdapter.Query();
            }
            catch (System.Exception)
            {
                throw new System.ApplicationException(GetString.WebServiceDown);
            }

            selectionNamepace = SelectionNamespace.Mrsr;
            IXMLDOMDocument2 getHistoryListResponse = getResponseDom(wsAdapter, selectionNamepace);
            if (getHistoryListResponse == null) return null;

            IXMLDOMNodeList historyNodeList = getHistoryListResponse.selectNodes("/my:GetHistoryListResponse/my:GetHistoryListResult/my:HistoryDetail");
            return historyNodeList;
        }

        // Sends the whole document XML and the role to be checked. A failed query or reply returns
        // WebServiceDown text instead of throwing, so the caller always gets a string back.
        private string callAuthenticateSignatures()
        {
            WebServiceAdapter2 wsAdapter = getWebServiceAdapter(DataAdapterName.AuthenticateSignatures);
            if (wsAdapter == null) return GetString.FatalError;

            string selectionNamepace = SelectionNamespace.FormAndMrsr;
            IXMLDOMDocument3 dataObjectDom = getDataObjectDom(DataObjectName.AuthenticateSignatures, selectionNamepace);
            dataObjectDom.selectSingleNode(baseQueryXPath + "ns3:AuthenticateSignatures/ns3:messageXml").text = xDocument.DOM.xml;
            dataObjectDom.selectSingleNode(baseQueryXPath + "ns3:AuthenticateSignatures/ns3:role").text = currentRole;

            try
            {
                wsAdapter.Query();
                selectionNamepace = SelectionNamespace.Mrsr;
                IXMLDOMDocument2 response = getResponseDom(wsAdapter, selectionNamepace);
                if (response == null) return GetString.FatalError;
                IXMLDOMNode resultNode = response.selectSingleNode("/my:AuthenticateSignaturesResponse/my:AuthenticateSignaturesResult");
                return resultNode.text;
            }
            catch (Exception)
            {
                return GetString.WebServiceDown;
            }

        }

        // Sends only the modified message element, not the whole form. The result is the service's
        // text, FatalError when no adapter or reply DOM exists, or WebServiceDown when the query
        // throws; callers treat an empty result as a pass.
        private string callValidateMessage()
        {
            WebServiceAdapter2 wsAdapter = getWebServiceAdapter(DataAdapterName.ValidateMessage);
            if (wsAdapter == null) return GetString.FatalError;

            string selectionNamepace = SelectionNamespace.FormAndMrsr;
            IXMLDOMDocument3 dataObjectDom = getDataObjectDom(DataObjectName.ValidateMessage, selectionNamepace);
            dataObjectDom.selectSingleNode(baseQueryXPath + "ns3:ValidateMessage/ns3:messageXml").text = this.modifiedMessageNode.xml;

            try
            {
                wsAdapter.Query();
                selectionNamepace = SelectionNamespace.Mrsr;
                IXMLDOMDocument2 response = getResponseDom(wsAdapter, selectionNamepace);
                if (response == null) return GetString.FatalError;
                IXMLDOMNode resultNode = response.selectSingleNode("/my:ValidateMessageResponse/my:ValidateMessageResult");
                return resultNode.text;
            }
            catch (Exception)
            {
                return GetString.WebServiceDown;
            }

        }

        // Also sets the userName field as a side effect; history records and getFileName later use
        // that value. A service error shows its message and refuses the open. The checkout owner
        // is only asked for when the document URI starts with http.
        private bool isCheckedOut(string xDocumentUri)
        {
            string checkoutUserName = string.Empty;

            try
            {
                userName = getUserName();
                Trace.WriteLine("userName: " + userName);
                if (xDocumentUri.ToLower(CultureInfo.InvariantCulture).StartsWith("http"))
                {
                    checkoutUserName = getCheckoutUserName(xDocumentUri);
                    Trace.WriteLine("checkoutUserName: " + checkoutUserName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(GetString.WebServiceError, ex.Message), GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // The check only applies to online roles without the Create capability. An empty
            // checkout name passes. The comparison ignores case, so "D\\A" and "d\\a" match.
            if (this.roleCapability != Capability.Create
                && currentRole != BuiltInRole.Offline
                && currentRole != BuiltInRole.Unknown
                && checkoutUserName.Length > 0
                && checkoutUserName.ToLower(CultureInfo.InvariantCulture) != userName.ToLower(CultureInfo.InvariantCulture))
            {
                MessageBox.Show(GetString.MustBeCheckedOutError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        // A missing token node gives an empty ID. An empty token with no signature children marks
        // a new message: a GUID is generated and written into the document. Any other token text
        // is returned as it is.
        private string getCorrelationID(IXMLDOMNode correlationTokenNode)
        {
            string correlationID = string.Empty;
            if (correlationTokenNode != null)
            {
                if (correlationTokenNode.text.Length == 0 && !this.signatures1Node.hasChildNodes())
                {
                    this.isCreate = true;
                    correlationID = System.Guid.NewGuid().ToString();
                    correlationTokenNode.text = correlationID;
                }
                else
                {
                    correlationID = correlationTokenNode.text;
                }
            }

            return correlationID;
        }

        // Returns an empty list when the node is null. Otherwise it holds the outer XML of each
        // child element, in order.
        private ArrayList cacheSignatures(IXMLDOMNode signatures1Node)
        {
            ArrayList signatures = new ArrayList();
            if (signatures1Node != null)
            {
                IXMLDOMNodeList nodes = signatures1Node.selectNodes("*");
                foreach (IXMLDOMNode node in nodes)
                {
                    signatures.Add(node.xml);
                }
            }

            return signatures;
        }
        private bool signaturesModified(IXMLDOMNode signatures1Node, ArrayList signatures)
        {

            IXMLDOMNodeList nodes = signatures1Node.selectNodes("*");
            // The count may stay the same or grow by exactly one, to allow the signature added at
            // submit. For example, 2 cached and 3 present passes this test, while 2 cached and 4
            // present, or 2 and 1, fail.
            if (signatures.Count != nodes.length && signatures.Count + 1 != nodes.length)
            {
                MessageBox.Show(GetString.SignaturesAddedRemovedError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return true;
            }

            int ndx = 0;
            // Only the cached positions are compared, so the extra trailing signature that the
            // count test allows is never compared here.
            foreach (string nodeXml in signatures)
            {
                if (nodes[ndx++].xml != nodeXml)
                {
                    MessageBox.Show(GetString.SignaturesModifiedError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return true;
                }
            }

            return false;
        }

        // Returns true only when submitToBizTalk returned empty text and addSubmitHistoryRecord
        // did not throw. Every failure has already shown a message, and this method never throws
        // to OnSubmitRequest.
        private bool submitMessage()
        {
            bool submitHistoryWritten = false;
            string fileName = getFileName(this.correlationID, this.currentRole, this.userName);
            Trace.WriteLine("fileName: " + fileName);
            this.submitErrors = string.Empty;

            this.submitErrors = submitToBizTalk(fileName);
            if (this.submitErrors.Length == 0)
            {
                // Write submit history record.
                try
                {
                    // The flag is set before the record is written. A throwing write still returns
                    // false through the catch, even though the message itself was already
                    // submitted.
                    submitHistoryWritten = true;
                    addSubmitHistoryRecord();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format(GetString.WebServiceError, ex.Message), GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            else if (this.submitErrors.IndexOf("<SWIFT_ERROR>") >= 0)
            {
                MessageBox.Show(GetString.BreErrorOnSubmitError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                MessageBox.Show(this.submitErrors, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // A non-BRE failure is shown as it is, and submitErrors becomes an empty element,
                // which ErrorsXml then returns instead of the stored Errors node.
                this.submitErrors = "<SWIFT_ERROR/>";
            }
            
            return submitHistoryWritten;
        }

        // Accepts the document as signed when it has exactly one signature more than at load.
        // Otherwise it opens the signing dialog and checks the count again. For example, with 1
        // cached signature, 2 present passes at once, and 3 present fails after the dialog.
        private bool signDocument(int signatureCount)
        {
            SignedDataBlock dataBlock = xDocument.SignedDataBlocks[0];

            bool signed = (dataBlock.Signatures.Count == (signatureCount + 1));
            if (!signed)
            {
                dataBlock.Sign();
                signed = (dataBlock.Signatures.Count == (signatureCount + 1));
                if (!signed)
                {
                    MessageBox.Show(GetString.MustSignFormError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }

            // The newest signature's certificate must report valid status. Any other status
            // refuses the submit, and the signature stays on the document.
            int ndx = dataBlock.Signatures.Count - 1;
            if (ndx >= 0)
            {
                Signature signature = dataBlock.Signatures[ndx];
                if (signature.Certificate.Status != XdCertificateStatus.xdCertificateStatusValid)
                {
                    MessageBox.Show(GetString.CertificateError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }

            return signed;
        }

        private string getFileName(string correlationID, string currentRole, string userName)
        {
            string iteration = string.Empty;
            if (this.loopbackIteration > 0)
            {
                iteration = this.loopbackIteration.ToString();
            }

            return string.Format("{0}_{1}_{2}{3}.xml", correlationID, currentRole, userName.Replace('\\', '-'), iteration);
        }

        private string getServerName(string uri)
        {
            string[] urlParts = uri.Split('/');
            if (urlParts.Length < 3)
            {
                return string.Empty;
            }
            return urlParts[2];
        }

        // A URI not starting with http is Offline. A new message uses the first role with the
        // Create capability, or Unknown with a message. Otherwise the role comes from a folder
        // name in the path. Each result is also stored in roleCapability, and a path match also
        // sets department.
        private string getCurrentRole(string uri, MrsrRole[] roles)
        {
            if (!uri.ToLower(CultureInfo.InvariantCulture).StartsWith("http"))
            {
                this.roleCapability = BuiltInRole.Offline;
                return BuiltInRole.Offline;
            }

            string[] tokens = uri.Split('/');
            if (isCreate)
            {
                for (int ndx = 0; ndx < roles.Length; ndx++)
                {
                    if (roles[ndx].Capability == Capability.Create)
                    {
                        roleCapability = roles[ndx].Capability;
                        return roles[ndx].Name;
                    }
                }
                MessageBox.Show(GetString.NoCreateRoleError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                roleCapability = BuiltInRole.Unknown;
                return BuiltInRole.Unknown;
            }

            if (tokens.Length > 7 )
            {
                // Only departmentAndRole[0] and departmentAndRole[1] are used, so with "A_B_C" the
                // department is "A", the role is "B" and "C" is dropped.
                string[] departmentAndRole = tokens[tokens.Length - 3].Split('_');
                if (departmentAndRole.Length > 1)
                {
                    for (int ndx = 0; ndx < roles.Length; ndx++)
                    {
                        if (departmentAndRole[1].ToLower(CultureInfo.InvariantCulture) == roles[ndx].Name.ToLower(CultureInfo.InvariantCulture))
                        {
                            this.department = departmentAndRole[0];
                            this.roleCapability = roles[ndx].Capability;
                            return roles[ndx].Name;
                        }
                    }
                }
            }

            MessageBox.Show(GetString.CurrentRoleUnknownError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            this.roleCapability = BuiltInRole.Unknown;
            return BuiltInRole.Unknown;
        }

        private bool updateServiceUrl(WebServiceAdapter2 webServiceAdapter)
        {
            IXMLDOMDocument2 adapterDom = this.xDocument.CreateDOM() as IXMLDOMDocument2;
            if (adapterDom == null)
            {
                MessageBox.Show(GetString.DomCreateError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            adapterDom.validateOnParse = false;
            adapterDom.preserveWhiteSpace = false;
            adapterDom.loadXML(webServiceAdapter.Operation);
            IXMLDOMNode serviceUrlNode = adapterDom.documentElement.attributes.getNamedItem(OperationAttribute.ServiceUrl);

            if (this.serverName.Length > 0)
            {
                serviceUrlNode.text = serviceUrlNode.text.Replace("localhost", this.serverName);
            }
            if (isHttps)
            {
                serviceUrlNode.text = serviceUrlNode.text.Replace("http:", "https:");
            }

            webServiceAdapter.Operation = adapterDom.xml;
            return true;
        }

        // Returns null after a message when no adapter has this name or it is not a
        // WebServiceAdapter2, or when no DOM can be created for the URL rewrite. Its URL is
        // rewritten on each fetch.
        private WebServiceAdapter2 getWebServiceAdapter(string adapterName)
        {
            WebServiceAdapter2 wsAdapter = xDocument.DataAdapters[adapterName] as WebServiceAdapter2;
            if (wsAdapter == null)
            {
                MessageBox.Show(string.Format(GetString.MissingAdapterError, adapterName), GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            if (!updateServiceUrl(wsAdapter))
            {
                return null;
            }

            return wsAdapter;
        }

        // Setting the property changes the data object's own DOM, so the prefix mapping stays in
        // place for later calls on the same object. A null mapping leaves any earlier one as it
        // is.
        private IXMLDOMDocument3 getDataObjectDom(string dataObjectName, string selectionNamespace)
        {
            IXMLDOMDocument3 dataObjectDom = (IXMLDOMDocument3)xDocument.DataObjects[dataObjectName].DOM;
            if (selectionNamespace != null)
            {
                dataObjectDom.setProperty("SelectionNamespaces", selectionNamespace);
            }

            return dataObjectDom;
        }

        // Copies the first child of the adapter's output location into a new DOM, so that the
        // reply can be queried with its own prefix mapping. It returns null after a message when
        // no DOM can be created.
        private IXMLDOMDocument2 getResponseDom(WebServiceAdapter2 webServiceAdapter, string selectionNamespace)
        {
            IXMLDOMDocument2 responseDom = this.xDocument.CreateDOM() as IXMLDOMDocument2;
            if (responseDom == null)
            {
                MessageBox.Show(GetString.DomCreateError, GetString.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            responseDom.validateOnParse = false;
            responseDom.preserveWhiteSpace = false;
            responseDom.loadXML(webServiceAdapter.OutputLocation.firstChild.xml);
            responseDom.setProperty("SelectionNamespaces", selectionNamespace);
            return responseDom;
		}

        // Builds an HTML fragment for one parse error: a bold title, then a table row with the
        // message label and the node's text.
        private string GetParseError(IXMLDOMNode xmlErrorNode)
        {
            string err			= xmlErrorNode.text;

            string errorFormatter = "<b>{0}</b><br>\r\n"
			+ "<table width=\"100%\" style=\"margin-left: 2em\">\r\n"
			+ "<colhead><col width=\"40%\"><col width=\"60%\"></colhead>\r\n"
			+ "<tr>\r\n"
			+ "<td colspan=2><b>{1}</b></td>\r\n"
			+ "</tr>\r\n"
			+ "<tr>\r\n"
			+ "<td colspan=2>{2}</td>\r\n"
			+ "</tr>\r\n"
			+ "</table>\r\n"
			+ "<p>\r\n";
            return string.Format(errorFormatter, GetString.MrsrWSParseErrorTitle, GetString.MrsrWSMessageLabel, err);
        }

        // Same layout as GetParseError, with the XML validation title.
        private string GetXmlValidationError(IXMLDOMNode xmlErrorNode)
        {
            string err			= xmlErrorNode.text;

            string errorFormatter = "<b>{0}</b><br>\r\n"
			+ "<table width=\"100%\" style=\"margin-left: 2em\">\r\n"
			+ "<colhead><col width=\"40%\"><col width=\"60%\"></colhead>\r\n"
			+ "<tr>\r\n"
			+ "<td colspan=2><b>{1}</b></td>\r\n"
			+ "</tr>\r\n"
			+ "<tr>\r\n"
			+ "<td colspan=2>{2}</td>\r\n"
			+ "</tr>\r\n"
			+ "</table>\r\n"
			+ "<p>\r\n";
            return string.Format(errorFormatter, GetString.MrsrWSXmlValidationErrorTitle, GetString.MrsrWSMessageLabel, err);
        }

        // The details are read from the first attribute of named child elements. ErrorCode and
        // MessageType come from attributes on the error node itself. For example, ErrorCode "E1"
        // with an ErrorMessage of "bad value" gives "E1: bad value"; without ErrorCode the error
        // text stays empty.
        private string GetBreError(IXMLDOMNode xmlErrorNode)
		{
            string err			= string.Empty;
            string msgType		= string.Empty;
            string elementName	= xmlErrorNode.selectSingleNode("ElementName").attributes[0].text;
            string sequenceName	= xmlErrorNode.selectSingleNode("SequenceName").attributes[0].text;
            string elementValue	= xmlErrorNode.selectSingleNode("ElementValue").attributes[0].text;
            string ruleName		= xmlErrorNode.selectSingleNode("RuleName").attributes[0].text;
            string policyName	= xmlErrorNode.selectSingleNode("PolicyName").attributes[0].text;
            string condRuleName	= xmlErrorNode.selectSingleNode("ConditionalRuleName").attributes[0].text;
            string condRuleNum	= xmlErrorNode.selectSingleNode("ConditionalRuleNumber").attributes[0].text;

            for (int ndx = 0; ndx < xmlErrorNode.attributes.length; ndx++)
            {
                IXMLDOMNode node = xmlErrorNode.attributes[ndx];
                switch (node.nodeName)
                {
                    case "ErrorCode":
                        err = node.text + ": " + xmlErrorNode.selectSingleNode("ErrorMessage").attributes[0].text;
                        break;
                    case "MessageType":
                        msgType = node.text;
                        break;
                }
            }

            // The table has ten rows: error code, message type label, message type value, then
            // seven label and value pairs for the element, sequence, value, rule, policy and
            // conditional rule details.
            string errorFormatter = "<b>{0}</b><br>\r\n"
			+ "<table width=\"100%\" style=\"margin-left: 2em\">\r\n"
			+ "<colhead><col width=\"40%\"><col width=\"60%\"></colhead>\r\n"
			+ "<tr>\r\n"
			+ "<td><b>{1}</b></td>\r\n<td>{2}</td>\r\n"
			+ "</tr>\r\n"
			+ "<tr>\r\n"
			+ "<td colspan=2><b>{3}</b></td>\r\n"
			+ "</tr>\r\n"
			+ "<tr>\r\n"
			+ "<td colspan=2>{4}</td>\r\n"
			+ "</tr>\r\n"
			+ "<tr>\r\n"
			+ "<td><b>{5}</b></td>\r\n<td>{6}</td>\r\n"
			+ "</tr>\r\n"
			+ "<tr>\r\n"
			+ "<td><b>{7}</b></td>\r\n<td>{8}</td>\r\n"
			+ "</tr>\r\n"
			+ "<tr>\r\n"
			+ "<td><b>{9}</b></td>\r\n<td>{10}</td>\r\n"
			+ "</tr>\r\n"
			+ "<tr>\r\n"
			+ "<td><b>{11}</b></td>\r\n<td>{12}</td>\r\n"
			+ "</tr>\r\n"
			+ "<tr>\r\n"
			+ "<td><b>{13}</b></td>\r\n<td>{14}</td>\r\n"
			+ "</tr>\r\n"
			+ "<tr>\r\n"
			+ "<td><b>{15}</b></td>\r\n<td>{16}</td>\r\n"
			+ "</tr>\r\n"
			+ "<tr>\r\n"
			+ "<td><b>{17}</b></td>\r\n<td>{18}</td>\r\n"
			+ "</tr>\r\n"
			+ "</table>\r\n"
			+ "<p>\r\n";

            return string.Format(errorFormatter, GetString.MrsrWSBreValidationErrorTitle, GetString.MrsrWSErrorCodeLabel, err, GetString.MrsrWSMessageTypeLabel, msgType, GetString.MrsrWSElementNameLabel, elementName, GetString.MrsrWSSequenceNameLabel, sequenceName, GetString.MrsrWSElementValueLabel, elementValue, GetString.MrsrWSRuleNameLabel, ruleName, GetString.MrsrWSPolicyNameLabel, policyName, GetString.MrsrWSConditionalRuleNameLabel, condRuleName, GetString.MrsrWSConditionalRuleNumberLabel, condRuleNum);
        }

        public string UserName
        {
            get
            {
                return userName;
            }
        }

        public string Role
        {
            get
            {
                return currentRole;
            }
        }

        public string RoleCapability
        {
            get
            {
                return this.roleCapability;
            }
        }

        public string CorrelationID
        {
            get
            {
                return this.correlationID;
            }
        }

        // Formats the text content of the OriginalMessage node, while ModifiedMessageXml formats
        // the outer XML of the first ns0 element under ModifiedMessage.
        public string OriginalMessageXml
		{
			get
			{
				return FormatXml(this.originalMessageNode.text);
			}
		}

        public string ModifiedMessageXml
        {
            get
            {
                return FormatXml(this.modifiedMessageNode.xml);
            }
        }

        // Puts a line break between adjacent tags, then joins empty elements back together. For
        // example, "<a><b></b></a>" becomes "<a>\n<b></b>\n</a>". Tags with a prefix or attributes
        // do not match \w*, so their empty pairs stay split.
        private static string FormatXml(string text)
        {
            string formatted = Regex.Replace(text, @">\s*<", new MatchEvaluator(MT992.XmlFormatter.BreakUpTags));
            formatted = Regex.Replace(formatted, @"<(\w*)>\s*</\1>", new MatchEvaluator(MT992.XmlFormatter.CloseEmptyNodes));
            return formatted;
        }

        // Prefers the error text from this session's validation or submission, and otherwise uses
        // the Errors node stored in the document.
        public string ErrorsXml
        {
            get
            {
                if (this.submitErrors.Length > 0)
                {
                    return this.submitErrors;
                }
                return this.errorsNode.text;
            }
        }

        // Maps each BicDetail node to a BicDetail object. It returns an empty list when
        // getBicNodeList returns null, and exceptions from the query pass to the caller.
        public ArrayList GetBicList(string bic, string institution, string country)
        {
            ArrayList bicList = new ArrayList(0);
            IXMLDOMNodeList bicDetailNodes = getBicNodeList(bic, institution, country);
            if (bicDetailNodes != null)
            {
                foreach (IXMLDOMNode node in bicDetailNodes)
                {
                    BicDetail bicDetail = new BicDetail();
                    bicDetail.Address = node.selectSingleNode("my:Address").text;
                    bicDetail.Bic = node.selectSingleNode("my:Bic").text;
                    bicDetail.Branch = node.selectSingleNode("my:Branch").text;
                    bicDetail.Chips = node.selectSingleNode("my:Chips").text;
                    bicDetail.City = node.selectSingleNode("my:City").text;
                    bicDetail.Country = node.selectSingleNode("my:Country").text;
                    bicDetail.Flag = node.selectSingleNode("my:Flag").text;
                    bicDetail.Institution = node.selectSingleNode("my:Institution").text;
                    bicDetail.Location = node.selectSingleNode("my:Location").text;
                    bicDetail.NatId = node.selectSingleNode("my:NatId").text;
                    bicDetail.Subtype = node.selectSingleNode("my:Subtype").text;
                    bicDetail.Tag = node.selectSingleNode("my:Tag").text;
                    bicDetail.ZipCode = node.selectSingleNode("my:ZipCode").text;
                    bicList.Add(bicDetail);
                }
            }

            return bicList;
        }

        // The operation text comes from the Print format, so a view named "Original" is recorded
        // as "Print(Original)".
        public void AddPrintHistoryRecord(string messageView)
        {
            addBasicHistoryRecord(string.Format(HistoryOperation.Print, messageView));
        }

        // Checks for signatures before the service is called, so a document with none gets a local
        // message and no service round trip.
        public string AuthenticateSignatures()
        {
            SignedDataBlock dataBlock = xDocument.SignedDataBlocks[0];
            if (dataBlock.Signatures.Count == 0)
            {
                return GetString.NoSignaturesToAuthenticate;
            }

            return callAuthenticateSignatures();
        }

        // Turns a SWIFT_ERROR reply into HTML sections: parse errors first, then XML validation
        // errors, then BRE errors. Any other result, such as an empty pass or a fixed error
        // string, is returned unchanged. A DOM failure returns the DomCreateError text.
        public string ValidateMessage()
        {
            string result = callValidateMessage();
            if (result.IndexOf("<SWIFT_ERROR>") >= 0)
            {
                IXMLDOMDocument2 errorDom = this.xDocument.CreateDOM() as IXMLDOMDocument2;
                if (errorDom == null)
                {
                    return GetString.DomCreateError;
                }
                errorDom.validateOnParse = false;
                errorDom.preserveWhiteSpace = false;
                errorDom.loadXML(result);

                IXMLDOMElement rootElement = errorDom.documentElement;
                // These absolute paths search from the document root, so each list holds only
                // direct children of the SWIFT_ERROR root with that name.
                IXMLDOMNodeList parseErrors = rootElement.selectNodes("/SWIFT_ERROR/ParseError");
                IXMLDOMNodeList xmlValidationErrors = rootElement.selectNodes("/SWIFT_ERROR/XmlValidationError");
                IXMLDOMNodeList breValidationErrors = rootElement.selectNodes("/SWIFT_ERROR/BreValidationError");

                StringBuilder html = new StringBuilder(300);
                for (int ndx = 0; ndx < parseErrors.length; ndx++)
                {
                    html.Append(GetParseError(parseErrors[ndx]));
                }
                for (int ndx = 0; ndx < xmlValidationErrors.length; ndx++)
                {
                    html.Append(GetXmlValidationError(xmlValidationErrors[ndx]));
                }
                for (int ndx = 0; ndx < breValidationErrors.length; ndx++)
                {
                    html.Append(GetBreError(breValidationErrors[ndx]));
                }

                result = html.ToString();
            }

            return result;
        }

        // Maps each history node to a HistoryDetail. IssuedTo is optional. The int.Parse and
        // bool.Parse calls throw FormatException on malformed text, and OnSubmitRequest catches
        // this as a service error.
        public ArrayList GetHistoryList()
        {
            ArrayList historyList = new ArrayList();
            IXMLDOMNodeList historyNodes = getHistoryNodeList();
            if (historyNodes != null)
            {
                foreach (IXMLDOMNode node in historyNodes)
                {
                    HistoryDetail historyDetail = new HistoryDetail();
                    historyDetail.CorrelationID = node.selectSingleNode("my:CorrelationID").text;
                    historyDetail.Description = node.selectSingleNode("my:Description").text;
                    historyDetail.ID = int.Parse(node.selectSingleNode("my:ID").text);
                    historyDetail.IsAccept = bool.Parse(node.selectSingleNode("my:IsAccept").text);
                    historyDetail.IssuedBy = node.selectSingleNode("my:IssuedBy").text;
                    IXMLDOMNode issuedToNode = node.selectSingleNode("my:IssuedTo");
                    if (issuedToNode != null)
                    {
                        historyDetail.IssuedTo = issuedToNode.text;
                    }
                    historyDetail.Operation = node.selectSingleNode("my:Operation").text;
                    historyDetail.Role = node.selectSingleNode("my:Role").text;
                    historyDetail.IsError = bool.Parse(node.selectSingleNode("my:IsError").text);
                    historyDetail.IsOrchestrationOp = bool.Parse(node.selectSingleNode("my:IsOrchestrationOp").text);
                    historyDetail.TimeGenerated = node.selectSingleNode("my:TimeGenerated").text;
                    historyDetail.UserName = node.selectSingleNode("my:UserName").text;
                    historyDetail.Comments = node.selectSingleNode("my:Comments").text;
                    historyList.Add(historyDetail);
                }
            }

            return historyList;
        }

        // Plain serializable holder for one BIC directory entry filled by GetBicList. ToString
        // shows five of its fields.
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

            public override string ToString()
            {
                return string.Format("Institution = {0}, BIC = {1}, Branch = {2}, Location = {3}, Country = {4}", this.Institution, this.Bic, this.Branch, this.Location, this.Country);
            }
        }

		// Plain serializable holder for one history record filled by GetHistoryList.
		// OnSubmitRequest reads Operation, IsOrchestrationOp and Description from it.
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
                return string.Format("Id = {0}, Operation = {1}, Role = {2}, CorrelationID = {3}, UserName = {4}, IsAccept = {5}, IsError = {6}, IssuedBy = {7}, Issuedto = {8}, IsOrchestrationOp = {9}, TimeGenerated = {10}, Comments = {11}", this.ID, this.Operation, this.Role, this.CorrelationID, this.UserName, this.IsAccept, this.IsError, this.IssuedBy, this.IssuedTo, this.IsOrchestrationOp, this.TimeGenerated, this.Comments);
			}
		}

        // Name and capability text of one role from getRoleList. getCurrentRole matches against
        // Name and copies Capability into roleCapability.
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
                return string.Format("Name = {0}, Capability = {1}", this.Name, this.Capability);
            }
        }

        // User-facing messages and labels. Texts with {0} are format strings filled by
        // string.Format at their call sites.
        private class GetString
        {
            public const string BreErrorOnSubmitError = "The message cannot be submitted because it contains BRE errors. Refresh the Errors task pane for details. Correct the errors and try to submit again.";
            public const string CannotDeleteInboxMessageError = "Unable to delete the message in the inbox. Delete the message in BAS manually.";
            public const string CannotGetServerNameError = "Cannot get the server name. You must open messages and create new messages from the BizTalk BAS site.";
            public const string CannotSaveAsNonCreateError = "Cannot use Save As when repairing, verifying, or approving a message. Save As is only available when creating a new message. Use Save to save over the original message file instead.";
            public const string CannotSubmitOfflineError = "Cannot submit a message that was opened from a file location. To enable submit you must open messages from BAS inboxes or document libraries.";
            public const string CertificateError = "The certificate used to sign the document is not valid, has expired, is not trusted, or is revoked. Remove the signature and sign the document with a different certificate when submitting again.";
            public const string CurrentRoleUnknownError = "This message is being opened from a location outside of the message repair infrastructure. Messages can only be opened from an inbox associated with a message repair role.";
            public const string DomCreateError = "Could not create a temporary DOM.";
            public const string ErrorTitle = "Error";
            public const string FatalError = "Unable to create the required objects to make a Web service call.";
            public const string MissingAdapterError = "A secondary WebServiceAdapter named {0} does not exist.";
            public const string MissingCorrelationTokenError = "Missing CorrelationToken node in message XML. Contact your local administrator for further details.";
            public const string MustBeCheckedOutError = "The message file must be checked out to the current user before it can be opened. Check out the file in the BAS inbox and try again.";
            public const string MustSignFormError = "The form must be signed with just one signature in order to submit it. Please remove any additional signatures and submit again.";
            public const string NoCreateRoleError = "In order to create a new message you must have defined at least one role with the Create capabilty in a department workflow.";
            public const string NoSignaturesToAuthenticate = "There are no signatures on the message data to authenticate.";
            public const string OrchestrationAbortError = "The MRSR repair orchestration has aborted. The message has been submitted and the message in the inbox will be deleted.\n\nThe orchestration aborted for this reason:\n    {0}";
            public const string SignaturesModifiedError = "Cannot submit: One or more signatures have been modified since opening the message. Close the message and open it again to proceed.";
            public const string SignaturesAddedRemovedError = "Cannot submit: One or more signatures have been added or removed since opening the message. Close the message and open it again to proceed.";
            public const string SubmitTitle = "Submission Success";
            public const string SuccessfulSubmit = "The form was submitted successfully.";
            public const string UnableToDeleteInboxMessageError = "Unable to delete the message in the BAS inbox. If submission is successful delete the inbox message manually using the BAS web site.";
            public const string WarningTitle = "Warning";
            public const string WebServiceDown = "The Web service cannot be contacted. Contact your local administrator for further details.";
            public const string WebServiceError = "Unable to execute the Web service call.\n{0}";

            public const string MrsrWSParseErrorTitle = "Parse Error:";
            public const string MrsrWSMessageLabel = "Message:";
            public const string MrsrWSXmlValidationErrorTitle = "XML Validation Error:";
            public const string MrsrWSBreValidationErrorTitle = "BRE Validation Error:";
            public const string MrsrWSErrorCodeLabel = "Error:";
            public const string MrsrWSMessageTypeLabel = "Message Type:";
            public const string MrsrWSElementNameLabel = "Element Name:";
            public const string MrsrWSSequenceNameLabel = "Sequence Name:";
            public const string MrsrWSElementValueLabel = "Element Value:";
            public const string MrsrWSRuleNameLabel = "Rule Name:";
            public const string MrsrWSPolicyNameLabel = "Policy Name:";
            public const string MrsrWSConditionalRuleNameLabel = "Conditional Rule Name:";
            public const string MrsrWSConditionalRuleNumberLabel = "Conditional Rule Number:";
        }

        // Both mappings bind the same service namespace, once as ns3 for filling requests and once
        // as my for reading replies.
        private class SelectionNamespace
        {
            public const string FormAndMrsr = "xmlns:ns3=\"http://microsoft.com/webservices/Solutions/FinancialServices/SWIFT/MRSR\" xmlns:dfs=\"http://schemas.microsoft.com/office/infopath/2003/dataFormSolution\"";
            public const string Mrsr = "xmlns:my=\"http://microsoft.com/webservices/Solutions/FinancialServices/SWIFT/MRSR\"";
            public const string Tpm = "xmlns:my=\"http://www.microsoft.com/BizTalk/KwTpm\"";
        }

        // Markers stored in currentRole and roleCapability when no server role applies. OnLoad
        // refuses Unknown, and the handlers check for Offline.
        private class BuiltInRole
        {
            public const string Offline = "Offline";
            public const string Unknown = "Unknown";
            public const string Unparsed = "Unparsed";
        }

        // Compared with the Capability text returned by the role service. Create switches the
        // load, save and submit paths.
        private class Capability
        {
            public const string Approve = "Approve";
            public const string Create = "Create";
            public const string Repair = "Repair";
            public const string RekeyVerify = "RekeyVerify";
        }

        // Operation texts written to and read from history. Print is a format string that takes
        // the view name.
        private class HistoryOperation
        {
            public const string MrsrAbort = "MRSRABORT";
            public const string Open = "Open";
            public const string Print = "Print({0})";
            public const string Save = "Save";
            public const string Submit = "Submit";
        }

        // Attribute names on the root element of an adapter's Operation XML. updateServiceUrl
        // edits the serviceUrl attribute.
        private class OperationAttribute
        {
            public const string Name = "name";
            public const string ServiceUrl = "serviceUrl";
            public const string SoapAction = "soapAction";
        }

        // Each name must match a web service adapter in the form. Otherwise getWebServiceAdapter
        // shows MissingAdapterError and the call is skipped.
        private class DataAdapterName
        {
            public const string AddBasicHistoryRecord = "AddBasicHistoryRecord";
            public const string AddSubmitHistoryRecord = "AddSubmitHistoryRecord";
            public const string AuthenticateSignatures = "AuthenticateSignatures";
            public const string DeleteMessage = "DeleteMessage";
            public const string GetBicList = "GetBicList";
            public const string GetCheckoutUserName = "GetCheckoutUserName";
            public const string GetRoleList = "GetRoleList";
            public const string GetHistoryList = "GetHistoryList";
            public const string GetLTIdentifierList = "GetLTIdentifierList";
            public const string GetUserName = "GetUserName";
            public const string SubmitMessage = "SubmitMessage";
            public const string ValidateMessage = "ValidateMessage";
        }

        // Each name must match a data object in the form. getDataObjectDom indexes DataObjects
        // with it directly.
        private class DataObjectName
        {
            public const string AddBasicHistoryRecord = "AddBasicHistoryRecord";
            public const string AddSubmitHistoryRecord = "AddSubmitHistoryRecord";
            public const string AuthenticateSignatures = "AuthenticateSignatures";
            public const string DeleteMessage = "DeleteMessage";
            public const string GetBicList = "GetBicList";
            public const string GetCheckoutUserName = "GetCheckoutUserName";
            public const string GetHistoryList = "GetHistoryList";
            public const string SubmitMessage = "SubmitMessage";
            public const string ValidateMessage = "ValidateMessage";
        }

        // MatchEvaluator callbacks for FormatXml. BreakUpTags ignores the match and puts a newline
        // between the two tags, and CloseEmptyNodes strips the newlines that the first pass placed
        // inside an empty element.
        private class XmlFormatter
        {
            public static string BreakUpTags(Match m)
            {
                return ">\n<";
            }

            public static string CloseEmptyNodes(Match m)
            {
                string s = m.ToString();
                return s.Replace("\n", string.Empty);
            }
        }
    }
}

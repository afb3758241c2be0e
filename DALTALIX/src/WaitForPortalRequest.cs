/*
 * Sends one dialog request to the portal and blocks the calling thread until a reply comes, the
 * wait time runs out, or the service stops. The order of calls matters: SetRequest resets every
 * field, so Conn, RequestData, StartUserProcess, MaxWaitTime and SleepInterval must be set after
 * it. MakeRequest builds the protocol text, sends it with ResponseDelegate as the callback, and
 * polls the private Complete flag, which the callback sets. Afterwards, ResponseReceived tells a
 * real reply apart from a timeout, a shutdown or an incomplete message.
 */
using System;
using DALTALIX.Utility;
using System.Threading;

namespace DALTALIX
{
    /// <summary>
    /// convenience class to make a portal request and wait	  
    /// clients must call SetRequest, and then MakeRequest    
    /// this call my take 15 secs (default), which would not be acceptable for some apps
    /// you could run this function in a separate thread to avoid delay
    /// </summary>
    public class WaitForPortalRequest
    {     
	/// <summary>
	/// this is a special wait time that indicates the wait should
	/// continue forever, or till the service is exited
	/// </summary>
	public const int INDEFINITE_WAIT_TIME = 0;

        /// <summary>
        /// this is the default maximum amount of time that this function will wait for a response
        /// to the client request - it is not guaranteed that the function will exit immediately
        /// </summary>
        public const int DEFAULT_WAIT_TIME = 15;

        /// <summary>
        /// this is the default sleep interval between checks for a response
        /// </summary>
        public const int DEFAULT_SLEEP_INTERVAL = 500;
        

	/// <summary>
	/// Reset gives a new instance a 15 second wait and a 500 ms sleep interval.
	/// </summary>
	public WaitForPortalRequest()
	{
            Reset();
	}

	#region parameters
        /// <summary>
        /// Set by client 
        /// client sets this prior to calling
        /// </summary>
        public Connection Conn { get; set; }
        /// <summary>
	/// Set by client 
	/// portal function to be executed
	/// </summary>
        public string Function { get; set; }
        /// <summary>
        /// Set by client 
        /// id used to test for proper response
        /// client should set if a particular or unique response is necessary
        /// </summary>
        public string ResponseId { get; set; }

	/// <summary>
	/// Set by client	
        /// custom message configured for the protocol	
        /// </summary>
        public string CustomMsg { get; set; }
        /// <summary>
        /// set by client
        /// optional request data which is sent in user context
        /// </summary>
        public string RequestData { get; set; }
        /// <summary>
        /// Set by client
        /// portal request sensitivity, unknown,info, or any other
        /// </summary>
        public eSensitivity SLevel { get; set; }
        /// <summary>
        /// Set by client 
        /// whether to run the response protocol
        /// default is false
        /// </summary>
        public bool StartUserProcess { get; set; }       
        /// <summary>
	/// Set by client 
	/// the max wait time for the attempt.  default is 15 seconds
	/// client can set to 0 to indefinitely wait for a return 
	/// </summary>
	public int MaxWaitTime { get; set; }
        /// <summary>
        /// Set by client 
        /// amount of time to sleep between checks.  Defaults to 500 ms;
        /// </summary>
        public int SleepInterval { get; set; }
        
        // set by response handler
        /// <summary>
        /// Set by response delegate 
        /// clients can examine this after our wait call returns
        /// </summary>
        public string ResponseMsg { get; set; }
        /// <summary>
        /// Set by response delegate
        /// client can examine this after our wait call returns
        /// </summary>
        public bool ResponseReceived { get; set; }

	// local
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Set to true by ResponseDelegate for any response, complete or not. MakeRequest clears it
        /// before sending.
        /// </summary>
        private bool Complete { get; set; }
        #endregion

        #region action implementation
        
        /// <summary>
        /// setup parameters for the request.
        /// use this method when the default urgency of the request should be used
        /// this is the development choice and should be used when the portal operation
        /// must be capable of running against 2K3
        /// </summary>
        /// <param name="function"></param>
        /// <param name="customMsg"></param>
        public void SetRequest(string function, string customMsg)
        {
            // Passes no response id, so MakeRequest generates one.
            SetRequest(eSensitivity.Unknown, function, null, customMsg);
        }

        /// <summary>
        /// setup parameters for the request.
        /// use this method when the more advanced precision of the portal
        /// is planned.  this will check the urgency of the request, and if more than
        /// 'unknown' will display a message with content and buttons.
        /// </summary>
        /// <param name="sLevel"></param>
        /// <param name="function"></param>
        /// <param name="responseId"></param>
        /// <param name="customMsg"></param>
        public void SetRequest(eSensitivity sLevel, string function, string responseId, string customMsg)
        {
            // Reset also clears Conn, RequestData and StartUserProcess and restores the default
            // wait and sleep times. Any of these set before this call are lost.
            Reset();
            SLevel = sLevel;
            Function = function;
            ResponseId = responseId;
            CustomMsg = customMsg;
        }

        /// <summary>
        /// makeRequest executes the call out to the portal
        /// the request will be subject to any maximum wait time defined, see above.
        /// this is a blocking call
        /// </summary>
        public void MakeRequest()
        {            
            string protocol = null;
            // The id is generated only when none was given, so a caller-supplied id is kept and
            // can be matched against the reply.
            if (string.IsNullOrEmpty(ResponseId))
                ResponseId = "WaitForPortal-" + Service.PortalResponseID().ToString();
                
            protocol = PortalRequest.PortalDialogRequest(SLevel, Function, ResponseId, CustomMsg, RequestData);
        	    
	    // Complete is cleared and StartTime is recorded before sending. A reply that arrives while
	    // PortalSend is still running is therefore not overwritten, and the timeout counts from
	    // the send.
	    Complete = false;
            StartTime = DateTime.Now;                
        	    
            // The transport send always uses Unknown sensitivity. SLevel only affects the protocol
            // text built above.
            Service.PortalSend(Conn, 					
                  eSensitivity.Unknown,
                  protocol,
                  ResponseDelegate,
                  StartUserProcess);
            
            // With the defaults of 15 s and 500 ms, the loop checks about twice a second. It
            // breaks once more than 15 s have passed since StartTime, so the call can return up to
            // one interval late. With MaxWaitTime 0, only a response or Service.Stop ends the
            // wait. A timeout or shutdown leaves ResponseReceived false.
            while (!Complete)
            {			
                // determine if there's a shutdown
                // if there is, abort this operation
                if (Service.Stop)
                {
                    Service.Log.Write(DALTALIX.Log.LogSeverity.Error, DALTALIX.Log.LogCat.Policy, "WaitForPortalRequest: Request {0}, terminated due to shutdown", Function);
                    return;
                }

                // handle max wait time
                if ((MaxWaitTime != 0) && ((Helper.TimeDiff(DateTime.Now, this.StartTime) > TimeSpan.FromSeconds(MaxWaitTime))))
                {		 
                    break;
                }

                // avoidcpu limit
                Thread.Sleep(SleepInterval);
	
            } 
        }

        // reset local variables
        private void Reset()
        {
            // StartTime stays at DateTime.MinValue until MakeRequest records a send.
            ResponseReceived = false;            
            Conn = null;
            ResponseMsg = null;
            Function = null;
            ResponseId  = null;
            SLevel = eSensitivity.Unknown;            
            CustomMsg = null;
            RequestData = null;
            StartUserProcess = false;
            ResponseMsg = null;
            ResponseReceived = false;
            StartTime = DateTime.MinValue;
            MaxWaitTime = DEFAULT_WAIT_TIME;
	    SleepInterval = DEFAULT_SLEEP_INTERVAL;            
        }

	/// <summary>
	/// delegate to handle return of requested message
	/// </summary>
	/// <param name="conn"></param>
	/// <param name="ptm"></param>
        private void ResponseDelegate(Connection conn, PortalTransportMsg ptm)
        {
            // Only a complete transport message counts as a reply. An incomplete one still ends
            // the wait, but leaves ResponseMsg null and ResponseReceived false.
            if (ptm.complete)
            {
                ResponseMsg = ptm.message;
                ResponseReceived = true;
            }
            // Set after the result fields, so the loop stops only once ResponseMsg and
            // ResponseReceived already hold this response's values.
            Complete = true;
        }
        #endregion
    }
}

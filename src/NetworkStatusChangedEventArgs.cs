/*
 * Event data for network status changes; Details holds readable text for both the connected and
 * the problem case.
 */
using System;

namespace brirelio.DataTransfer.Client
{
    public class NetworkStatusChangedEventArgs : EventArgs
    {
        public NetworkStatusChangedEventArgs(string problemDetails)
        {
            Details = problemDetails;
        }

        public string Details { get; set; }
    }
}

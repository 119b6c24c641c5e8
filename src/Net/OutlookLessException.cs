/*
 * Exception with a message, thrown by resolveSyncItem under OController.LessMode.
 */
namespace BelraTix.Net{
    using System;

    class OutlookLessException : Exception {
        public OutlookLessException (String message) : base (message) { }
        
    }
}

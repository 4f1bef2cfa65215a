/*
 * Posts a text message about a document on behalf of a contact.
 */
using System;

namespace Talneren.Approval
{
    public interface ISocialUtils
    {
        void AddMessage(string text, IDocument document, Guid contactId);
    }
}

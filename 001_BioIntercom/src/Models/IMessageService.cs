/*
 * Contract for asynchronous user dialogs: a prompt with buttons yields a string, and a yes/no
 * question yields a bool.
 */
using System.Threading.Tasks;

namespace BioIntercom.Models
{
    public interface IMessageService
    {
        Task<string> ShowPrompt(string title, string cancel, string destruction, params string[] buttons);
        Task<bool> DisplayQuestion(string title, string text, string yes, string no);
    }
}

/*
 * Chooses the list template for each log entry. An entry whose Type is 0 gets Success, and any
 * other Type gets Fail.
 */
using BioIntercom.Models;
using Xamarin.Forms;

namespace BioIntercom.Tools
{
    public class LogDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate Success { get; set; }
        public DataTemplate Fail { get; set; }
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            return ((Log)item).Type == 0 ? Success : Fail;
        }
    }
}

/*
 * Declares the language service contract and the data it returns, plus a client that forwards each
 * operation to its WCF channel.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace language.LanguageService
{
    /// <summary>
    /// A language the language service offers
    /// </summary>
    [DataContract]
    public class Language
    {
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Returning Name lets the ListBox in Language.Ask show language names.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    [ServiceContract]
    public interface ILanguageService
    {
        [OperationContract]
        Language[] GetLanguageList();

        /// <summary>
        /// Interface strings of one project in one language, as key=value lines
        /// </summary>
        [OperationContract]
        string GetInterfaceStrings(int languageId, string project);
    }

    /// <summary>
    /// The caller supplies the binding and address; Language builds both.
    /// </summary>
    public class LanguageServiceClient : ClientBase<ILanguageService>, ILanguageService
    {
        public LanguageServiceClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public Language[] GetLanguageList()
        {
            // Each call is a synchronous remote call and throws when communication fails.
            // Language.GetLanguageList catches that and falls back to stored files.
            return Channel.GetLanguageList();
        }

        public string GetInterfaceStrings(int languageId, string project)
        {
            return Channel.GetInterfaceStrings(languageId, project);
        }
    }
}

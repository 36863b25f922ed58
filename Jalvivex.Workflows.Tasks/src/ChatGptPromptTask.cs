/*
 * Sends a prompt, taken from the resolved Prompt or else from the step's input, to a chat
 * completion endpoint over HTTP and emits the first returned answer as the step's output.
 * DoSetupAsync loads a message list from a JSON file named by EngramStoreId in the .engram folder
 * under the application base directory. When UseContextCarryOver is on, SendChatGptRequest appends
 * the prompt and the answer to that list and rewrites the file. DoTearDownAsync writes the list
 * once more and empties it. Stored history reaches a request only if setup has run first, since
 * only setup fills the in-memory list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Newtonsoft.Json;

namespace Jalvivex.Workflows.Tasks
{
    /// <summary>
    /// The editor shows Prompt as the main content and Model as the additional content; input and
    /// output are both strings.
    /// </summary>
    [WorkflowTaskCategory("Task", "Data", ContentProperty = nameof(Prompt), AdditionalContentProperty = nameof(Model))]
    [WorkflowTaskInputDefinition(typeof(string), Description = "Expects a prompt", IsDefault = true)]
    [WorkflowTaskOutputDefinition(typeof(string), Description = "Emits the response from the model", IsDefault = true)]
    [Description("A task that sends a prompt to a ChatGPT model and returns the response.")]
    public class ChatGptPromptTask : ExpressionWorkflowTaskBase
    {
        [PasswordPropertyText(true)]
        [Category("0 - Task Specific")]
        [DisplayName("API Key")]
        [Description("The API Key")]
        public string ApiKey { get; set; }

        [Category("0 - Task Specific")]
        [DisplayName("Endpoint")]
        [Description("The endpoint")]
        public string Endpoint { get; set; } = "https://api.openai.com/v1/chat/completions";

        [Category("0 - Task Specific")]
        [DisplayName("Model")]
        [Description("The model")]
        public string Model { get; set; } = "chatgpt-4o-latest";

        [Category("0 - Task Specific")]
        [DisplayName("Prompt")]
        [Description("The prompt to send to the model. You can use previously defined variables here as well.")]
        public string Prompt
        {
            // Prompt and the hidden Expression both read and write the same base value, so a value
            // set under either name ends up in one place.
            get => base.Expression;
            set => base.Expression = value;
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use Prompt instead. Kept for loading legacy workflows.")]
        public string Expression
        {
            get => base.Expression;
            set => base.Expression = value;
        }

        /// <summary>
        /// Returning false tells serializers that honour the ShouldSerialize naming pattern, such
        /// as Newtonsoft.Json, to skip Expression, so the shared value is written only under Prompt
        /// while Expression can still be assigned on load.
        /// </summary>
        public bool ShouldSerializeExpression()
        {
            return false;
        }

        [Category("0 - Task Specific")]
        [DisplayName("Max Tokens")]
        [Description("The maximum number of tokens")]
        public int MaxTokens { get; set; } = 1000;

        /// <summary>
        /// Any negative value, not only -1, leaves temperature out of the request body.
        /// </summary>
        [Category("0 - Task Specific")]
        [DisplayName("Temperature")]
        [Description("Control of creativity (0.0 = deterministic, 1.0 = creative). Set to -1 to omit this parameter (required for some models like gpt-5-mini).")]
        public double Temperature { get; set; } = -1;

        [Category("0 - Task Specific")]
        [DisplayName("Role")]
        [Description("The role of the message. Default is 'user'. You can set it to 'system' or 'assistant' as well")]
        public string Role
        {
            get => _role;
            set => SetField(ref _role, value);
        }

        private bool _useContextCarryOver = false;

        [Category("0 - Task Specific")]
        [DisplayName("Use Context Carry Over")]
        [Description("If enabled, the task will carry over the context of previous messages. This allows for a conversation-like experience where the model can remember previous interactions.")]
        public bool UseContextCarryOver
        {
            get => _useContextCarryOver;
            set => SetField(ref _useContextCarryOver, value);
        }

        [Category("0 - Task Specific")]
        [DisplayName("Max Engrams")]
        [Description("The maximum number of messages to carry over in the context. This limits how many previous messages are considered in the conversation history.")]
        public int MaxEngrams
        {
            get => _maxEngrams;
            set => SetField(ref _maxEngrams, value);
        }

        /// <summary>
        /// Each new instance gets a random ID, so two tasks share a history file only when given
        /// the same ID; a blank ID turns off both loading and saving.
        /// </summary>
        private string _engramStoreId = Guid.NewGuid().ToString();

        [Category("0 - Task Specific")]
        [DisplayName("Engram Store ID")]
        [Description("The ID of the engram store. This is used to identify the context carry over for this task. If not set, a new ID will be generated.")]
        public string EngramStoreId
        {
            get => _engramStoreId;
            set => SetField(ref _engramStoreId, value);
        }


        private int _maxEngrams = 22; // Default max engrams to carry over
        /// <summary>
        /// Holds the stored history; it is replaced in DoSetupAsync and emptied in DoTearDownAsync.
        /// </summary>
        private List<ChatLog> _messages = new List<ChatLog>();
        private string _role = "user"; // Default role is 'user'

        public ChatGptPromptTask()
        {
            Name = "ChatGPT Prompt Task";
        }

        protected override async Task<bool> DoAsync(IWorkflowDataContext context)
        {
            // When resolving Prompt gives null, the step's string input is sent instead.
            var expression = ResolveExpression<string>(true) ?? GetInput<string>(context);

            var response = await SendChatGptRequest(expression, context);

            SetOutput(context, response, true);

            return true;
        }

        private async Task<string> SendChatGptRequest(string prompt, IWorkflowDataContext context)
        {
            // A new client is created and disposed for each request, so the Authorization header
            // set here applies to this call only.
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Authorization", $"Bearer {Resolve(ApiKey, true)}");

                // Every array assigned to messages uses the same anonymous type with string role
                // and content, which is what lets the later assignments replace this one.
                var messages = new[]
                {
                    new { role = "user", content = prompt }
                };

                // Add system role if specified
                if (!string.IsNullOrWhiteSpace(Role))
                {
                    // A non-blank Role is resolved and sent as the content of a system message
                    // placed before the prompt.
                    messages = new[]
                    {
                        new { role = "system", content = Resolve(Role, true) },
                        new { role = "user", content = prompt }
                    };
                }

                // If context carry-over is enabled, add previous messages
                if (UseContextCarryOver)
                {
                    // With carry-over on, this list replaces the messages built above: one system
                    // message from Role, added even when Role is blank, followed by the newest
                    // stored entries.
                    var contextMessages = new List<ChatLog>()
                    {
                        new ChatLog() { Role = "system", Content = Resolve(Role, true) }
                    };

                    // The prompt is stored and written to disk before the request, so if the
                    // request throws, the file keeps the prompt with no answer after it.
                    _messages.Add(new ChatLog() { Role = "user", Content = prompt });

                    // Persist engrams to disk
                    SaveEngrams();

                    // Keeps the last MaxEngrams entries, new prompt included: with 25 stored and
                    // MaxEngrams 22, Skip(3) leaves 22, so 23 messages go out with the system one.
                    // If MaxEngrams exceeds the count, Math.Max keeps Skip at 0 and all entries
                    // go; at 0 or below, every entry is skipped and only the system message is
                    // sent.
                    var filteredMessages = _messages.Skip(Math.Max(0, _messages.Count() - MaxEngrams));

                    contextMessages.AddRange(filteredMessages);

                    messages = contextMessages.Select(x => new { role = x.Role, content = x.Content }).ToArray();
                }

                // The dictionary is serialised as it is, so its keys become the JSON field names;
                // MaxTokens is sent under max_completion_tokens.
                var requestBody = new Dictionary<string, object>
                {
                    { "model", Resolve(Model, true) },
                    { "messages", messages },
                    { "max_completion_tokens", MaxTokens }
                };

                // Only add temperature if it's non-negative (some models don't support it)
                if (Temperature >= 0)
                {
                    requestBody["temperature"] = Temperature;
                }

                var json = JsonConvert.SerializeObject(requestBody);

                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var response = await client.PostAsync(Resolve(Endpoint, true), content))
                {
                    // The body is read before the status check so it can be quoted in the error
                    // message.
                    var responseContent = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        var errorMessage = $"ChatGPT API request failed with status {(int)response.StatusCode} ({response.ReasonPhrase}).";

                        try
                        {
                            // The error fields are read through dynamic with null-conditional
                            // access, so a JSON body without an error object adds nothing. An
                            // exception anywhere in this block, such as a body that is not JSON,
                            // leads to the catch, which appends the raw body instead.
                            dynamic errorResult = JsonConvert.DeserializeObject(responseContent);
                            string errorText = errorResult?.error?.message;
                            string errorType = errorResult?.error?.type;
                            string errorCode = errorResult?.error?.code;

                            if (!string.IsNullOrWhiteSpace(errorText))
                            {
                                errorMessage += $"\nAPI Error: {errorText}";
                            }
                            if (!string.IsNullOrWhiteSpace(errorType))
                            {
                                errorMessage += $"\nError Type: {errorType}";
                            }
                            if (!string.IsNullOrWhiteSpace(errorCode))
                            {
                                errorMessage += $"\nError Code: {errorCode}";
                            }
                        }
                        catch
                        {
                            // Response wasn't JSON or couldn't be parsed, include raw content
                            if (!string.IsNullOrWhiteSpace(responseContent))
                            {
                                errorMessage += $"\nResponse: {responseContent}";
                            }
                        }

                        // A non-success status ends here, before the history gets an assistant
                        // entry.
                        throw new HttpRequestException(errorMessage);
                    }

                    dynamic result = JsonConvert.DeserializeObject(responseContent);
                    // Only the first choice is used; if choices, message or content is missing,
                    // this dynamic access throws.
                    var chatGptResult = result.choices[0].message.content.ToString();

                    // The answer is stored and saved only after a successful response, so history
                    // alternates user and assistant entries unless a request failed.
                    if (UseContextCarryOver)
                    {
                        // Add assistant response to context
                        _messages.Add(new ChatLog()
                        {
                            Role = "assistant",
                            Content = chatGptResult
                        });

                        // Persist engrams to disk
                        SaveEngrams();
                    }

                    return chatGptResult;
                }
            }
        }

        protected override Task<bool> DoSetupAsync()
        {
            // The list is reset before loading, so when no file exists or the ID is blank, a run
            // starts with empty history instead of entries left in this instance.
            _messages = new List<ChatLog>();

            LoadEngrams();

            return Task.FromResult(true);
        }

        /// <summary>
        /// Loads the engrams from the `.engram` folder in the application base directory.
        /// If the file doesn't exist, the current list is kept.
        /// </summary>
        private void LoadEngrams()
        {
            // A blank ID skips loading. The folder is created even when only reading, and an
            // existing file replaces the whole list instead of merging with it.
            if (!string.IsNullOrWhiteSpace(EngramStoreId))
            {
                var engramFolderPath = Path.Combine(AppContext.BaseDirectory, ".engram");
                Directory.CreateDirectory(engramFolderPath);

                var engramFilePath = Path.Combine(engramFolderPath, EngramStoreId);
                if (File.Exists(engramFilePath))
                {
                    var json = File.ReadAllText(engramFilePath);
                    _messages = JsonConvert.DeserializeObject<List<ChatLog>>(json);
                }
            }
        }

        /// <summary>
        /// Saving here happens whether or not UseContextCarryOver is on, so a non-blank ID always
        /// leaves a file, holding an empty JSON list if nothing was loaded or added.
        /// </summary>
        protected override Task<bool> DoTearDownAsync()
        {
            // Save engrams before clearing
            SaveEngrams();

            _messages.Clear();

            return Task.FromResult(true);
        }

        /// <summary>
        /// Saves the current engrams to the `.engram` folder in the application base directory.
        /// The file is named after the EngramStoreId.
        /// </summary>
        private void SaveEngrams()
        {
            // The whole file is overwritten with the full in-memory list, not only the entries
            // that fit MaxEngrams, so the file grows with every exchange and trimming happens only
            // when a request is built.
            if (!string.IsNullOrWhiteSpace(EngramStoreId))
            {
                var baseDirectory = AppContext.BaseDirectory;
                var engramFolderPath = Path.Combine(baseDirectory, ".engram");
                Directory.CreateDirectory(engramFolderPath);

                var engramFilePath = Path.Combine(engramFolderPath, EngramStoreId);
                var json = JsonConvert.SerializeObject(_messages);
                File.WriteAllText(engramFilePath, json);
            }
        }
    }

    /// <summary>
    /// One history entry; the engram file stores it under the property names Role and Content, and
    /// requests send it as lowercase role and content.
    /// </summary>
    public class ChatLog
    {
        public string Role { get; set; }
        public string Content { get; set; }
    }
}

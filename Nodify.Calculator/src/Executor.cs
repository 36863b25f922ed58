/*
 * Runs a node graph built in the calculator editor. It first checks that exactly one begin node
 * and one end node exist, then walks the flow (triangle) connections from begin toward end and
 * executes each node before moving on to the next. Nodes pass data through two static
 * dictionaries: outputs, keyed by node id, and variables, keyed by variable name or node id. A
 * node can therefore only read values written by nodes that ran earlier. Executed nodes may call
 * an HTTP endpoint named by their title, set variables, log debug values, run a nested function
 * graph, or turn JSON into C# model source.
 */
using LiteDB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nodify.Calculator.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using static Nodify.Calculator.Executor;
using System.IO;

namespace Nodify.Calculator
{
    /// <summary>
    /// Auth settings belong to each instance, but execution results live in static state. Every
    /// Executor instance therefore reads and writes the same outputs and variables.
    /// </summary>
    public class Executor
    {
        /// <summary>
        /// Every progress, warning and error message goes through this event. With no subscriber,
        /// the null-conditional calls turn logging into a no-op.
        /// </summary>
        public event LogMe OnLogMe;
        private readonly EditorViewModel editorViewModel;
        /// <summary>
        /// Static flag that suppresses the fallback broken-chain warning in TraverseChain once any
        /// broken chain has been logged. It is shared by all instances and is only ever set to true
        /// in this class.
        /// </summary>
        private static bool isAlreadyLogged = false;
        /// <summary>
        /// Response or value text per node id. Execute clears it at the start of each run, so a
        /// value written by one node is visible only to nodes executed later in the same run.
        /// </summary>
        private static Dictionary<string, string> outputs = new Dictionary<string, string>();
        /// <summary>
        /// Values keyed by the second word of a SET title, such as theVar(2), or by node id for
        /// parsed JSON and API responses. Execute does not clear it, so values survive between runs
        /// and ResolveGetVariableNodes can pick up values stored by an earlier run.
        /// </summary>
        private static Dictionary<string, object> variables = new Dictionary<string, object>();

        // Auth configuration resolved from the Auth node
        private string _authBaseUrl = string.Empty;
        private string _authType = string.Empty;
        /// <summary>
        /// Token, API key, username and password are assigned only in ResolveAuthNode's connector
        /// loop. GetResponse uses whichever one matches the auth type.
        /// </summary>
        private string _authToken = string.Empty;
        private string _authApiKey = string.Empty;
        private string _authUsername = string.Empty;
        private string _authPassword = string.Empty;
        /// <summary>
        /// The editor view model supplies the node list and the connections. Both are read anew on
        /// each PerformPreCheck and Execute call, so edits made between calls take effect.
        /// </summary>
        public Executor(EditorViewModel editorViewModel)
        {
            this.editorViewModel = editorViewModel;
        }
        /// <summary>
        /// Validations to be performed before actual execution starts
        /// </summary>
        /// <returns>string.Empty if the validations are satisfied, else the validation message</returns>
        public string PerformPreCheck()
        {
            string message = string.Empty;
            CalculatorViewModel calculatorViewModel = this.editorViewModel.Calculator;
            var allNodes = calculatorViewModel.Operations;
            // End is validated before begin. When both are wrong, only the end node message is
            // logged and returned.
            message = ValidateRequiredNodes("end", allNodes);
            if (!string.IsNullOrEmpty(message))
            {
                OnLogMe?.Invoke(message, logType.Error);
                return message;
            }

            message = ValidateRequiredNodes("begin", allNodes);
            // An empty message here means both the end and the begin checks passed.
            OnLogMe?.Invoke(message, logType.Error);
            return message;

        }
        /// <summary>
        /// Executes the flow
        /// </summary>
        /// <returns>Returns for Success - String empty; Failure - error message</returns>
        public string Execute()
        {
            string message = string.Empty;
            try
            {

                OnLogMe?.Invoke("Starting executing the flow.", logType.Information);
                OnLogMe?.Invoke("Wish all the best to us :)", logType.Information);
                OnLogMe?.Invoke("Perorming chain check, it may take some time depending upon the number of nodes.", logType.Information);

                // Clearing outputs stops a node from reading a response left over from a previous
                // run. Variables are deliberately kept.
                outputs.Clear();

                CalculatorViewModel calculatorViewModel = this.editorViewModel.Calculator;
                var allNodes = calculatorViewModel.Operations;
                var connections = calculatorViewModel.Connections;

                // Resolve the Auth node (if any) to configure the API client
                ResolveAuthNode(allNodes);

                // Resolve GET variable nodes before chain check so variables are available
                ResolveGetVariableNodes(allNodes, connections);

                // The first pass only walks and logs the chain. Its result does not stop the
                // second pass, which executes each node it visits. A broken chain is reported as a
                // warning rather than an exception, so Execute still returns an empty string in
                // that case.
                PerformChainCheck(allNodes, connections, false);   // pass false for validation purpose
                PerformChainCheck(allNodes, connections, true);
            }
            catch (Exception ex)
            {
                // Any exception from validation, HTTP calls, JSON parsing or file writing ends the
                // run here. The details go to the log, and the caller gets only the generic
                // message.
                OnLogMe?.Invoke("either your or our bad luck :(", logType.Error);
                OnLogMe?.Invoke("Error Details : ", logType.Error);
                OnLogMe?.Invoke(ex.Message, logType.Error);
                OnLogMe?.Invoke(ex.StackTrace, logType.Error);

                message = "Error occured dueing execution of flow";

            }
            // Success returns string.Empty, the same convention PerformPreCheck uses.
            return message;
        }

        /// <summary>
        /// Builds C# class source text from a JSON sample. For an array, only the first element is
        /// used, and only if it is an object; for example, [{"id":1}] yields a class with an int
        /// Id. For an empty array, an array of primitives or a primitive root, it returns an
        /// explanatory message instead of code, so callers get text either way. Invalid JSON makes
        /// JToken.Parse throw.
        /// </summary>
        public static string GenerateClassFromJson(string json, string className)
        {
            JToken token = JToken.Parse(json);

            // Case 1: JSON is an array of objects
            if (token.Type == JTokenType.Array)
            {
                JArray arr = (JArray)token;
                if (arr.Count > 0 && arr[0].Type == JTokenType.Object)
                {
                    // Use the first object to generate the class
                    JObject firstObject = (JObject)arr[0];
                    return GenerateClassFromJObject(firstObject, className) ?? "";
                }
                return "The JSON array does not contain valid objects.";
            }

            // Case 2: JSON is a single object
            else if (token.Type == JTokenType.Object)
            {
                JObject obj = (JObject)token;
                return GenerateClassFromJObject(obj, className);
            }

            // Unsupported JSON structure
            else
            {
                return "Unsupported JSON structure.";
            }
        }

        // Helper function to generate class from a JObject
        public static string GenerateClassFromJObject(JObject jObject, string className)
        {
            // Emits one auto-property per top-level JSON property, in document order. Nested
            // objects and arrays are not expanded, so {"a":{"b":1}} produces only public object A
            // { get; set; }.
            var classBuilder = new StringBuilder();

            // Start of the class definition
            classBuilder.AppendLine($"public class {className}");
            classBuilder.AppendLine("{");

            foreach (var property in jObject.Properties())
            {
                string propertyName = property.Name;
                // The type comes from this one sample value alone. A null sample value falls back
                // to string, and a whole number becomes int even if other records would hold
                // decimals.
                string propertyType = GetCSharpType(property.Value.Type);

                // Generate property declaration
                classBuilder.AppendLine($"\tpublic {propertyType} {ToPascalCase(propertyName)} {{ get; set; }}");
            }

            // End of the class definition
            classBuilder.AppendLine("}");

            return classBuilder.ToString();
        }

        // Helper function to map JSON types to C# types
        public static string GetCSharpType(JTokenType jsonType)
        {
            // Every JSON integer maps to int, even one above the Int32 range. Null, date and all
            // other token kinds fall through to string.
            return jsonType switch
            {
                JTokenType.Integer => "int",
                JTokenType.Float => "double",
                JTokenType.String => "string",
                JTokenType.Boolean => "bool",
                JTokenType.Object => "object",
                JTokenType.Array => "List<object>",
                _ => "string", // Default fallback
            };
        }

        // Helper function to convert JSON property names to PascalCase
        public static string ToPascalCase(string input)
        {
            // Null or empty names are returned unchanged, which avoids indexing into an empty
            // string.
            if (string.IsNullOrEmpty(input))
                return input;

            // Only the first character is upper-cased and the rest is kept, so first_name becomes
            // First_name and id becomes Id. Keys like id and Id in one object therefore produce
            // two properties with the same name.
            return char.ToUpper(input[0]) + input.Substring(1);
        }

        /// <summary>
        /// Creates a runtime type whose properties mirror the top-level members of a JSON object.
        /// Each call defines a fresh run-only dynamic assembly, so repeated calls with the same
        /// type name do not collide. Strings map to string, every number to double, true and false
        /// to bool, and objects, arrays and null to object.
        /// </summary>
        private static Type CreateTypeFromJson(JsonElement root, string typeName)
        {
            AssemblyName assemblyName = new AssemblyName("DynamicAssembly");
            AssemblyBuilder assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);
            ModuleBuilder moduleBuilder = assemblyBuilder.DefineDynamicModule("MainModule");
            TypeBuilder typeBuilder = moduleBuilder.DefineType(typeName, TypeAttributes.Public);

            foreach (var jsonProperty in root.EnumerateObject())
            {
                Type propertyType = jsonProperty.Value.ValueKind switch
                {
                    JsonValueKind.String => typeof(string),
                    JsonValueKind.Number => typeof(double),
                    JsonValueKind.True or JsonValueKind.False => typeof(bool),
                    _ => typeof(object)
                };

                // Each property is backed by a private field whose name has a leading underscore.
                // The getter and setter below read and write that field directly.
                FieldBuilder fieldBuilder = typeBuilder.DefineField("_" + jsonProperty.Name, propertyType, FieldAttributes.Private);
                PropertyBuilder propertyBuilder = typeBuilder.DefineProperty(jsonProperty.Name, PropertyAttributes.HasDefault, propertyType, null);

                MethodBuilder getMethodBuilder = typeBuilder.DefineMethod("get_" + jsonProperty.Name, MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig, propertyType, Type.EmptyTypes);
                ILGenerator getIL = getMethodBuilder.GetILGenerator();
                // Getter IL: load this, load the backing field, return it.
                getIL.Emit(OpCodes.Ldarg_0);
                getIL.Emit(OpCodes.Ldfld, fieldBuilder);
                getIL.Emit(OpCodes.Ret);
                propertyBuilder.SetGetMethod(getMethodBuilder);

                MethodBuilder setMethodBuilder = typeBuilder.DefineMethod("set_" + jsonProperty.Name, MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig, null, new Type[] { propertyType });
                ILGenerator setIL = setMethodBuilder.GetILGenerator();
                // Setter IL: load this and the incoming value, store the value into the backing
                // field, return.
                setIL.Emit(OpCodes.Ldarg_0);
                setIL.Emit(OpCodes.Ldarg_1);
                setIL.Emit(OpCodes.Stfld, fieldBuilder);
                setIL.Emit(OpCodes.Ret);
                propertyBuilder.SetSetMethod(setMethodBuilder);
            }

            // CreateType finalizes the builder, and no members can be added after this point.
            return typeBuilder.CreateType();
        }
        /// <summary>
        /// Parses JSON text and builds a runtime type from the root object, or from the first
        /// object element of a root array. Other roots, and arrays that contain no objects, are
        /// ignored.
        /// </summary>
        private void CreateModelsFromString(string jsonString)
        {

            JsonDocument doc = JsonDocument.Parse(jsonString);
            var root = doc.RootElement;


            // If the root element is an object, deserialize directly
            if (root.ValueKind == JsonValueKind.Object)
            {

                ParseFromJsonelement(root);
            }

            // If the root element is an array, deserialize it as a list
            else if (root.ValueKind == JsonValueKind.Array)
            {

                foreach (JsonElement element in root.EnumerateArray())
                {
                    if (element.ValueKind == JsonValueKind.Object)
                    {

                        ParseFromJsonelement(element);
                        // The break stops after the first object, so later elements with different
                        // members add nothing to the type.
                        break;
                    }
                }
            }

        }

        /// <summary>
        /// Builds the runtime type from one JSON object and creates an instance through the default
        /// parameterless constructor. It then copies each value into the instance and writes every
        /// property to the console.
        /// </summary>
        private void ParseFromJsonelement(JsonElement jsonElem)
        {
            // Every call builds a new type named DynamicPerson, whatever the JSON content.
            Type dynamicType = CreateTypeFromJson(jsonElem, "DynamicPerson");

            // Create an instance of the dynamic type
            object dynamicInstance = Activator.CreateInstance(dynamicType);

            // Populate the dynamic instance with values from the JSON
            foreach (var jsonProperty in jsonElem.EnumerateObject())
            {
                PropertyInfo propertyInfo = dynamicType.GetProperty(jsonProperty.Name);

                // Value kinds mirror the type mapping in CreateTypeFromJson. Numbers are read as
                // double to match the double property, and objects, arrays and null become null.
                object value = jsonProperty.Value.ValueKind switch
                {
                    JsonValueKind.String => jsonProperty.Value.GetString(),
                    JsonValueKind.Number => jsonProperty.Value.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null
                };

                // The property looked up just above exists because CreateTypeFromJson walked the
                // same element's members.
                propertyInfo.SetValue(dynamicInstance, value);
            }

            Console.WriteLine("Properties of runtime class:");
            foreach (PropertyInfo prop in dynamicType.GetProperties())
            {

                Console.WriteLine($"{prop.Name} = {prop.GetValue(dynamicInstance)}");
            }
        }


        /// <summary>
        /// Executes one node, chosen mainly by its title. The checks run in this order: create
        /// model, set, begin or end, auth, debug, function, and finally an HTTP request that uses
        /// the title as the relative URL.
        /// </summary>
        private void StartExecution(OperationViewModel op, ICollection<ConnectionViewModel> connections)
        {
            string url = op.Title ?? "";

            if (url.ToLower().Contains("create model"))
            {
                // Matches any connection whose receiving node title contains create model, in any
                // case. It then takes the first data (non-triangle) connection among them, because
                // triangle connectors carry flow, not values.
                List<ConnectionViewModel> connection = connections.Where(c => (c.Input.Operation.Title.ToLower().Contains("create model"))).ToList();
                if (!(connection.Count > 0))
                {
                    OnLogMe?.Invoke("No input found", logType.Error);
                    throw new Exception("Input connection missig for : " + url);
                }

                ConnectionViewModel input = connection.Where(x => x.Input.Shape != ConnectorShape.Triangle).FirstOrDefault();


                if (input == null)
                {
                    OnLogMe?.Invoke("No input found", logType.Error);
                    throw new Exception("Input connection missig for : " + url);
                }

                // The connection's InputNodeId is the key looked up in outputs. If nothing has
                // been stored under it in this run, no class is generated or written.
                string inputNodeId = input.InputNodeId;
                string inputContent = string.Empty;

                if (outputs.TryGetValue(inputNodeId, out inputContent))
                {
                    string folderPath = Path.Combine(ProjectManager.ProjectDirectory,"CustomModels");
                    // CreateDirectory does nothing if the folder already exists.
                    Directory.CreateDirectory(folderPath);
                    // The class name is fixed: Class 1 becomes Class1 once spaces are removed.
                    // Each run therefore writes CustomModels/Class1.cs and overwrites the previous
                    // file.
                    string className = "Class 1";

                    className = className.Replace(" ", "");
                    string codeString = GenerateClassFromJson(inputContent, className);


                    string filePath = Path.Join(folderPath, className + ".cs");
                    File.WriteAllText(filePath, codeString);

                    OperationInfoViewModel newModel = new OperationInfoViewModel()
                    {
                        Title = className,
                        IsModelNode = true,
                        Type = OperationType.System,
                        sysOp = SystemOperations.GET_SET,
                        ClassName = className
                    };

                    // The generated class is registered as a GET_SET system model node, so it
                    // appears in the operations menu.
                    editorViewModel.Calculator.OperationsMenu.AddNewModel(newModel);


                }


        
            }

            // Any title containing set in any case enters this block, including titles where set
            // is part of a longer word.
            if (url.ToLower().Contains("set"))
            {
                // Check for variable assignment with a title like "SET name(...)"
                if (op is SystemOperationViewModel classVarOp && url.Contains("(") && url.Contains(")"))
                {
                    // Parse variable name after SET
                    var setParts = url.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (setParts.Length >= 2)
                    {
                        // Find connected value input
                        var valueConnectors = connections.Where(c => c.Input.Operation == op && c.Input.Shape != ConnectorShape.Triangle).ToList();
                        if (valueConnectors.Any())
                        {
                            var firstConn = valueConnectors.First();
                            var srcOpId = firstConn.Output.Operation.NodeId;
                            if (outputs.TryGetValue(srcOpId, out string classInstanceRef))
                            {
                                variables[setParts[1]] = classInstanceRef;
                                OnLogMe?.Invoke($"Variable '{setParts[1]}' SET to: {classInstanceRef}", logType.Information);
                            }
                            else
                            {
                                // Used when the upstream node stored no output in this run, for
                                // example a plain value node.
                                variables[setParts[1]] = firstConn.Output.Value.ToString();
                                OnLogMe?.Invoke($"Variable '{setParts[1]}' SET to connector value: {firstConn.Output.Value}", logType.Information);
                            }
                        }
                        else
                        {
                            var defaultVal = op.Input.FirstOrDefault(i => i.Title == "Value");
                            if (defaultVal != null)
                            {
                                variables[setParts[1]] = defaultVal.Value.ToString();
                                OnLogMe?.Invoke($"Variable '{setParts[1]}' SET to default: {defaultVal.Value}", logType.Information);
                            }
                        }
                        // The node's own output mirrors the variable so downstream nodes can read
                        // it from outputs. An unset variable yields an empty string.
                        outputs[op.NodeId] = variables.ContainsKey(setParts[1]) ? variables[setParts[1]]?.ToString() ?? "" : "";
                    }
                    // Variable SET nodes stop here and are never sent as HTTP requests.
                    return;
                }

                string url1 = url;
                // Takes the second word of the title. A one-word title throws
                // IndexOutOfRangeException, which Execute catches.
                string Variables = url1.Split(" ", StringSplitOptions.RemoveEmptyEntries)[1];

                // Connections are matched by exact equality with this node's title, so any other
                // node with the same title also matches.
                List<ConnectionViewModel> connection = connections.Where(c => (c.Input.Operation.Title == url)).ToList();
                ConnectionViewModel input = connection.Where(x => x.Input.Shape != ConnectorShape.Triangle).FirstOrDefault();

                if (input == null)
                {
                    OnLogMe?.Invoke("No input found", logType.Error);
                    throw new Exception("Input connection missig for : " + url);
                }
                var outPutNode = input.Output;
                if (outPutNode == null)
                {
                    OnLogMe?.Invoke("No output found", logType.Error);
                    throw new Exception("Output connection missig for : " + url);
                }
                // Only a parse json node upstream stores anything. The output recorded for that
                // node's own input is deserialized with Newtonsoft and kept in variables under
                // this node's id.
                if (outPutNode.Operation.Title.ToLower().Contains("parse json"))
                {
                    var inputOfOutPutNode = connections.Where(c => c.Input.Operation.Title == outPutNode.Title).FirstOrDefault();
                    if (inputOfOutPutNode == null)
                    {
                        OnLogMe?.Invoke("No input found", logType.Error);
                        throw new Exception("Input connection missig for : " + url);
                    }

                    // The indexer throws KeyNotFoundException if no output was stored under that
                    // id in this run.
                    string? jsonString = outputs[inputOfOutPutNode.InputNodeId];

                    if (jsonString != null)
                    {
                        // Called without a target type, DeserializeObject returns a JToken tree
                        // such as a JObject, JArray or JValue.
                        object obj = JsonConvert.DeserializeObject(jsonString); ;
                        variables[op.NodeId] = obj;
                    }



                }
            }

            OnLogMe?.Invoke("Execution started : " + url, logType.Information);

            // Skip begin and end nodes
            if (url.ToLower() == "begin" || url.ToLower() == "end")
            {
                OnLogMe?.Invoke("Being or End node found. skipping it", logType.Information);
                return;
            }

            // Handle Auth node - resolve API client config from inputs
            if (url.ToLower() == "auth")
            {
                // Re-reads the first auth node in the whole graph, which need not be op itself.
                // This overwrites the settings resolved at the start of Execute.
                ResolveAuthNode(editorViewModel.Calculator.Operations);
                OnLogMe?.Invoke($"Auth node resolved. Base URL: {_authBaseUrl}, Auth Type: {_authType}", logType.Information);
                return;
            }

            // Handle Debug node - print upstream values
            if (op is SystemOperationViewModel sysOp && sysOp.SystemOperationType == SystemOperations.DEBUG)
            {
                // Find upstream connections to this debug node
                var debugConnections = connections.Where(c => c.Input.Operation == op && c.Input.Shape != ConnectorShape.Triangle).ToList();
                if (debugConnections.Any())
                {
                    var firstConn = debugConnections.First();
                    var upstreamOp = firstConn.Output.Operation;
                    var upstreamNodeId = upstreamOp.NodeId;

                    if (outputs.TryGetValue(upstreamNodeId, out var debugValue))
                    {
                        OnLogMe?.Invoke($"[DEBUG] {debugValue}", logType.Information);
                    }
                    else if (firstConn.Output.Value != null)
                    {
                        OnLogMe?.Invoke($"[DEBUG] {firstConn.Output.Value}", logType.Information);
                    }
                    else
                    {
                        OnLogMe?.Invoke("[DEBUG] (no value)", logType.Warning);
                    }
                }
                else
                {
                    OnLogMe?.Invoke("[DEBUG] No input connected", logType.Warning);
                }
                return;
            }

            // Handle function invocation operations
            if (op is FunctionOperationViewModel funcOp)
            {
                OnLogMe?.Invoke("Executing function: " + funcOp.FunctionName, logType.Information);
                // Function nodes run their own inner graph and make no HTTP request.
                ExecuteFunction(funcOp, connections);
                return;
            }

            OnLogMe?.Invoke("Starting Execution : " + url, logType.Information);

            // Only API nodes carry a method; every other node, and an API node with a null method,
            // is treated as get.
            string type = op is APIOperationViewModel apiOp ? (apiOp.OperationType?.ToLower() ?? "get") : "get";

            // GetResponse returns an empty string for any method other than get. In that case no
            // output is stored for the node.
            string response = GetResponse(url, type);

            if (!string.IsNullOrEmpty(response))
            {
                outputs[op.NodeId] = response;

                // Keep the raw response for the response model class if set
                if (op is APIOperationViewModel apiOp2 && !string.IsNullOrEmpty(apiOp2.ResponseModelClassName))
                {
                    var modelClassName = apiOp2.ResponseModelClassName;
                    // Strips a List<...> wrapper: List<User> has length 10, so Substring(5, 4)
                    // gives User.
                    var dataClassName = modelClassName.StartsWith("List<") && modelClassName.EndsWith(">")
                        ? modelClassName.Substring(5, modelClassName.Length - 6)
                        : modelClassName;

                    // The raw response text is stored under the node id, not a parsed object.
                    variables[op.NodeId] = response;

                    OnLogMe?.Invoke($"Response auto-parsed as {modelClassName}", logType.Information);
                }
            }
            OnLogMe?.Invoke("Response Result : " + response, logType.Information);
        }

        /// <summary>
        /// Resolves the Auth node by reading connector values and configuring API client properties.
        /// </summary>
        private void ResolveAuthNode(ICollection<OperationViewModel> allNodes)
        {
            // Only the first auth node in the collection is used, and any others are ignored. If
            // none is found, earlier settings stay in the fields.
            var authNode = allNodes.OfType<AuthOperationViewModel>().FirstOrDefault();
            if (authNode == null)
            {
                OnLogMe?.Invoke("No Auth node found. Using defaults.", logType.Warning);
                return;
            }

            // Resolve values from the Auth node's input connectors
            foreach (var connector in authNode.Input)
            {
                // Titles are trimmed and then matched exactly and case-sensitively. Unknown titles
                // are ignored.
                var title = connector.Title?.Trim() ?? string.Empty;
                var textValue = GetConnectorTextValue(connector);

                switch (title)
                {
                    case "Base URL":
                        _authBaseUrl = textValue;
                        break;
                    case "Auth Type":
                        _authType = textValue;
                        break;
                    case "Token":
                        _authToken = textValue;
                        break;
                    case "API Key":
                        _authApiKey = textValue;
                        break;
                    case "Username":
                        _authUsername = textValue;
                        break;
                    case "Password":
                        _authPassword = textValue;
                        break;
                }
            }

            // Also try reading from AuthOperationViewModel properties directly
            if (!string.IsNullOrWhiteSpace(authNode.BaseUrl))
                _authBaseUrl = authNode.BaseUrl;
            // As with BaseUrl just above, a non-blank AuthType property overrides the connector
            // result, while a blank one leaves it in place.
            if (!string.IsNullOrWhiteSpace(authNode.AuthType))
                _authType = authNode.AuthType;

            OnLogMe?.Invoke($"Auth configured — Base URL: {_authBaseUrl}, Auth Type: {_authType}", logType.Information);
        }

        /// <summary>
        /// Resolves all GETVARIABLE nodes before the main execution chain runs.
        /// Sets the output value from the captured variable so downstream nodes can pick it up.
        /// </summary>
        private void ResolveGetVariableNodes(ICollection<OperationViewModel> allNodes, ICollection<ConnectionViewModel> connections)
        {
            // Each GET node is resolved on its own. A node is skipped if its title does not start
            // with GET followed by a space (case-sensitive) or lacks parentheses.
            foreach (var op in allNodes)
            {
                var title = op.Title ?? "";
                if (!title.StartsWith("GET ") || !title.Contains("(") || !title.Contains(")"))
                    continue;

                // Extract variable name from title like "GET theVar(2)"
                var parts = title.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                    continue;

                var varName = parts[1]; // e.g. "theVar(2)"

                // Look up in variables dictionary
                if (variables.TryGetValue(varName, out var resolvedVarValue))
                {
                    // Set the output so GetValueFromOutput / IfValueOut can pick it up
                    outputs[op.NodeId] = resolvedVarValue?.ToString() ?? "";

                    // Also store the bound value on the output connector
                    var outputConnector = op.Output.FirstOrDefault(c => c.Shape != ConnectorShape.Triangle);
                    if (outputConnector != null)
                    {
                        // The connector holds a number, so it is set only when the text parses as
                        // a double: 42 becomes 42.0. Text such as abc leaves the connector
                        // unchanged, while outputs still holds abc.
                        if (double.TryParse(resolvedVarValue?.ToString(), out double doubleValue))
                            outputConnector.Value = doubleValue;
                    }

                    OnLogMe?.Invoke($"GET variable '{varName}' resolved to: {resolvedVarValue}", logType.Information);
                }
                else
                {
                    OnLogMe?.Invoke($"GET variable '{varName}' has no value yet (will resolve during execution).", logType.Warning);
                }
            }
        }

        /// <summary>
        /// Gets the text value of a connector.
        /// </summary>
        private static string GetConnectorTextValue(ConnectorViewModel connector)
        {
            return string.Empty;
        }

        /// <summary>
        /// Executes a function invocation operation by propagating parameters to inner
        /// calculator nodes and running its mini chain.
        /// </summary>
        private void ExecuteFunction(FunctionOperationViewModel funcOp, ICollection<ConnectionViewModel> connections)
        {
            // Step 1: Copy upstream output values to the function's input connectors
            for (int i = 0; i < funcOp.InputParameters.Count; i++)
            {
                // Collect input values from outer connections
                int outerInputIndex = i + 1;
                // Connector 0 is skipped: parameter i reads Input[i + 1], so two parameters fill
                // Input[1] and Input[2]. A missing connector or connection leaves the existing
                // value, and non-numeric upstream text becomes 0.
                if (outerInputIndex < funcOp.Input.Count)
                {
                    var outerConnector = funcOp.Input[outerInputIndex];
                    var conn = connections.FirstOrDefault(c => c.Input == outerConnector);
                    if (conn != null)
                    {
                        var upstreamOp = conn.Output.Operation.NodeId;
                        if (outputs.TryGetValue(upstreamOp, out var upstreamVal))
                        {
                            outerConnector.Value = double.TryParse(upstreamVal, out var dblVal) ? dblVal : 0d;
                        }
                    }
                }
            }

            // Step 2: Propagate outer inputs to inner calculator's matching connector Values
            funcOp.PropagateInputsToInner();

            // Step 3: Resolve GET variables in inner calculator
            var innerOps = funcOp.InnerCalculator.Operations;
            // Inner nodes share the static outputs and variables dictionaries with the outer
            // graph. Inner results are therefore stored by their own node ids alongside the outer
            // ones.
            var innerConnections = funcOp.InnerCalculator.Connections;

            OnLogMe?.Invoke($"  [Function '{funcOp.FunctionName}'] Resolving inner GET variables...", logType.Information);
            ResolveGetVariableNodes(innerOps, innerConnections);

            OnLogMe?.Invoke($"  [Function '{funcOp.FunctionName}'] Executing inner chain...", logType.Information);

            // Step 4: Find the Begin node in the inner calculator
            var innerBegin = innerOps.FirstOrDefault(n =>
                n.Title?.Equals("Begin", StringComparison.OrdinalIgnoreCase) == true);

            if (innerBegin == null)
            {
                OnLogMe?.Invoke($"  [Function '{funcOp.FunctionName}'] No Begin node found inside function!", logType.Error);
                return;
            }

            // Step 5: Execute inner chain from Begin to End
            var visitedInner = new HashSet<string>();
            // The inner chain is walked and executed in a single pass. A fresh visited set ensures
            // that nodes visited in the outer walk are not taken as cycles.
            TraverseChain(innerBegin, "end", innerConnections, visitedInner, true);

            // Step 6: Read results from the inner End node's inputs
            var innerEnd = innerOps.FirstOrDefault(n =>
                n.Title?.Equals("End", StringComparison.OrdinalIgnoreCase) == true);

            if (innerEnd != null)
            {
                for (int i = 0; i < funcOp.OutputParameters.Count; i++)
                {
                    int outerOutputIndex = i + 1;
                    // Results use the same offset: output parameter i reads inner End Input[i + 1]
                    // and writes outer Output[i + 1].
                    if (outerOutputIndex < innerEnd.Input.Count)
                    {
                        var endInputConnector = innerEnd.Input[outerOutputIndex];
                        var conn = innerConnections.FirstOrDefault(c => c.Input == endInputConnector);
                        if (conn != null)
                        {
                            var upstreamOp = conn.Output.Operation.NodeId;
                            if (outputs.TryGetValue(upstreamOp, out var upstreamVal))
                            {
                                // Set the function operation's output connector value
                                var outerOutputIdx = i + 1;
                                // Each resolved result also overwrites outputs under the function
                                // node's id. With several outputs, downstream nodes reading
                                // outputs see the last one resolved.
                                if (outerOutputIdx < funcOp.Output.Count)
                                {
                                    funcOp.Output[outerOutputIdx].Value = double.TryParse(upstreamVal, out var dblVal) ? dblVal : 0d;
                                }
                                // Also store in outputs dictionary for downstream nodes
                                outputs[funcOp.NodeId] = upstreamVal;
                                OnLogMe?.Invoke($"  [Function '{funcOp.FunctionName}'] Output '{funcOp.OutputParameters[i].Name}' = {upstreamVal}", logType.Information);
                            }
                        }
                    }
                }
            }

            OnLogMe?.Invoke($"Function '{funcOp.FunctionName}' execution completed.", logType.Information);
        }

        /// <summary>
        /// Sends the request synchronously with a new HttpClient per call, using the node title as
        /// a URL relative to the base address. When no auth base URL is set, a fixed local default
        /// is used.
        /// </summary>
        private string GetResponse(string url, string type)
        {
            // Resolve base URL from Auth node, fallback to defaults
            string baseUrl = !string.IsNullOrWhiteSpace(_authBaseUrl)
                ? _authBaseUrl
                : "https://localhost:7107";

            string objResponse = string.Empty;

            using (var client = new HttpClient())
            {
                // new Uri throws UriFormatException when the base URL is not absolute.
                client.BaseAddress = new Uri(baseUrl);

                // Configure authentication from Auth node
                if (!string.IsNullOrWhiteSpace(_authType))
                {
                    // The auth type is matched by substring on the lower-cased value, checked in
                    // the order bearer, basic, api. A branch applies only if its credential is
                    // non-blank; for example, Basic with username u and password p sends the
                    // Base64 of u:p.
                    var authTypeLower = _authType.Trim().ToLower();

                    if (authTypeLower.Contains("bearer") && !string.IsNullOrWhiteSpace(_authToken))
                    {
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _authToken);
                    }
                    else if (authTypeLower.Contains("basic") && !string.IsNullOrWhiteSpace(_authUsername))
                    {
                        var credentials = Convert.ToBase64String(
                            Encoding.UTF8.GetBytes($"{_authUsername}:{_authPassword}"));
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                    }
                    else if (authTypeLower.Contains("api") && !string.IsNullOrWhiteSpace(_authApiKey))
                    {
                        // API keys go in an X-Api-Key header rather than the Authorization header.
                        client.DefaultRequestHeaders.Add("X-Api-Key", _authApiKey);
                    }
                }

                if (type == "get")
                {
                    // .Result blocks until the response arrives. EnsureSuccessStatusCode throws on
                    // a non-success status, which ends the run through Execute's catch.
                    var response = client.GetAsync(url).Result;
                    response.EnsureSuccessStatusCode();
                    objResponse = response.Content.ReadAsStringAsync().Result;

                }
            }
            // Empty unless the method was get and the call succeeded.
            return objResponse;
        }

        /// <summary>
        /// Finds begin by lower-cased title and walks toward end; isExecute chooses between a dry
        /// walk and one that executes each node. A missing begin node throws, whereas a broken
        /// chain is only logged.
        /// </summary>
        private void PerformChainCheck(ICollection<OperationViewModel> allNodes, ICollection<ConnectionViewModel> connections, Boolean isExecute)
        {


            // find the begin node
            string startNodeTitle = "begin";
            string endNodeTitle = "end";

            OperationViewModel startNode = allNodes.FirstOrDefault(node => node.Title?.ToLower() == startNodeTitle);
            if (startNode == null)
            {
                OnLogMe?.Invoke("No Begin node found", logType.Error);
                throw new Exception("Begin node not found");
            }
            var visitedNodes = new HashSet<string>();
            var isChainOk = TraverseChain(startNode, endNodeTitle, connections, visitedNodes, isExecute);

            if (isChainOk is true)
            {
                OnLogMe?.Invoke("Found complete chain...", logType.Information);
                OnLogMe?.Invoke("You did it champ...", logType.Information);


            }
            else
            {
                OnLogMe?.Invoke("Broken Chain found!!! Please fix the chain from begin to end.", logType.Warning);
            }
        }

        /// <summary>
        /// Depth-first walk over flow (triangle) connections. Reaching a node titled endNodeTitle
        /// returns true before anything executes, so the end node itself never runs. A node already
        /// in visitedNodes returns false, which also rejects a node reached a second time along a
        /// different branch.
        /// </summary>
        private bool TraverseChain(OperationViewModel currentNode,
                                 string endNodeTitle,
                                 ICollection<ConnectionViewModel> connections,
                                 HashSet<string> visitedNodes, Boolean isExecute)
        {
            OnLogMe?.Invoke($"Checking node: {currentNode.Title} , NodeId : {currentNode.NodeId}", logType.Information);

            if (currentNode.Title?.Equals(endNodeTitle, StringComparison.OrdinalIgnoreCase) == true)
            {
                return true;
            }
            if (visitedNodes.Contains(currentNode.NodeId))
            {
                OnLogMe?.Invoke($"Cycle detected at node: {currentNode.Title}. Broken chain found!", logType.Warning);
                return false;
            }

            visitedNodes.Add(currentNode.NodeId);


            // Only triangle connectors leaving this node count as flow edges; data connections
            // play no part in traversal.
            var outgoingConnections = connections
                .Where(conn => conn.Output?.Operation == currentNode && conn.Output.Shape == ConnectorShape.Triangle)
                .ToList();

            if (!outgoingConnections.Any())
            {
                OnLogMe?.Invoke($"Broken chain detected at node: {currentNode.Title}", logType.Warning);
                isAlreadyLogged = true;
                return false;
            }

            foreach (var connection in outgoingConnections)
            {
                var nextNode = connection.Input?.Operation;
                if (nextNode == null)
                {
                    OnLogMe?.Invoke($"Broken chain detected due to null input connection from node: {currentNode.Title}", logType.Warning);
                    return false;
                }

                OnLogMe?.Invoke($"Following connection from {currentNode.Title} to {nextNode.Title}", logType.Information);
                // The current node executes before its successor is visited, so upstream outputs
                // exist when downstream nodes run. It runs once for each outgoing branch tried, so
                // a node whose first branch fails is executed again for the next one.
                if (isExecute is true)
                {
                    StartExecution(currentNode, connections);
                }
                // The first branch that reaches end finishes the walk, and the remaining branches
                // are not visited.
                if (TraverseChain(nextNode, endNodeTitle, connections, visitedNodes, isExecute))
                {
                    return true;
                }
            }

            // The fallback warning is skipped once any broken chain has been logged, since the
            // flag is static and stays set.
            if (!isAlreadyLogged)
            {
                OnLogMe?.Invoke($"Broken chain detected at node: {currentNode.Title}", logType.Warning);
                isAlreadyLogged = true;
            }

            return false;
        }

        /// <summary>
        /// Counts nodes whose lower-cased title equals nodeName exactly; a node with a null title
        /// makes ToLower throw NullReferenceException. It returns an error message for zero or for
        /// more than one match, and an empty string for exactly one.
        /// </summary>
        private string ValidateRequiredNodes(string nodeName, ICollection<OperationViewModel> allnodes)
        {

            var nodes = allnodes.Where(c => c.Title.ToLower() == nodeName).ToList();

            if (nodes.Count > 1)
            {
                return "One or more " + nodeName + " node found. Only one allowed at a time.";
            }
            else if (nodes.Count == 0)
            {
                return $"No {nodeName} node found. At least one {nodeName} node required system to work";
            }

            return string.Empty;
        }



    }
}

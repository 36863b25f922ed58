/*
 * Backs the calculator's node-creation menu and sidebar, holding the catalog of operations that
 * can be spawned along with the lists of models, variables and functions. The constructor fills
 * these from three sources: .cs files in the project's CustomModels folder, the LiteDB collections
 * "Variables" and "SwaggerNodes", and the system nodes from OperationFactory. Dialog-driven
 * commands add models (written as class files), functions and variables (stored in the database).
 * Swagger import parses an OpenAPI file into API nodes, writes response model classes, stores the
 * nodes, then reloads every stored node and regroups them by tag. Choosing a menu entry creates
 * the node at the menu's location, links it to any pending connection and closes the menu.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis;
using Nodify.Calculator.Models;
using NJsonSchema;
using NSwag;
using NSwag.Collections;
using System.Text.Json;

namespace Nodify.Calculator;

public class OperationsMenuViewModel : ObservableObject
{
    private bool _isVisible;
    private Point _location;

    /// <summary>
    /// The attributes keep the calculator out of both Newtonsoft.Json and LiteDB serialization of
    /// this view model.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    [LiteDB.BsonIgnore]
    private readonly CalculatorViewModel _calculator;

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            // The SetProperty result is not checked, so Closed is raised on every assignment of
            // false, even when the menu was already hidden.
            SetProperty(ref _isVisible, value);
            if (!value)
            {
                Closed?.Invoke();
            }
        }
    }

    public Point Location
    {
        get => _location;
        set => SetProperty(ref _location, value);
    }

    public event System.Action Closed;

    /// <summary>
    /// Restores the full catalog into the menu list, since the GET/SET openers may have replaced it
    /// with just two entries. Close runs before showing so that Closed subscribers see the previous
    /// menu end before it reappears at the new location.
    /// </summary>
    public void OpenAt(Point targetLocation)
    {
        MenuAvailableOperations.Clear();
        MenuAvailableOperations.AddRange(AvailableOperations);

        Close();

        Location = targetLocation;
        IsVisible = true;
    }

    /// <summary>
    /// Limits the menu to GET and SET entries bound to the model class className. The list is
    /// replaced before Close and reopening, so the next OpenAt is what brings the full catalog
    /// back.
    /// </summary>
    public void OpenOnlyGetSetVariable(Point targetLocation, string className)
    {
        var getOp = new OperationInfoViewModel
        {
            Title = "GET",
            Type = OperationType.System,
            sysOp = SystemOperations.GET_SET,
            IsModelNode = true,
            ClassName = className // Binds the new node to this specific Model
        };

        var setOp = new OperationInfoViewModel
        {
            Title = "SET",
            Type = OperationType.System,
            sysOp = SystemOperations.GET_SET,
            IsModelNode = true,
            ClassName = className // Binds the new node to this specific Model
        };

        MenuAvailableOperations.Clear();
        MenuAvailableOperations.Add(getOp);
        MenuAvailableOperations.Add(setOp);

        Close();

        Location = targetLocation;
        IsVisible = true;
    }

    /// <summary>
    /// Same as the model variant, except the two entries are flagged as simple variables and copy
    /// the variable's type and default value. ClassName carries the variable's Title, or an empty
    /// string when the Title is null.
    /// </summary>
    public void OpenGetSetForVariable(Point targetLocation, OperationInfoViewModel variableInfo)
    {
        // Create GET and SET operation infos with variable configuration
        var getOp = new OperationInfoViewModel
        {
            Title = "GET",
            Type = OperationType.System,
            sysOp = SystemOperations.GET_SET,
            IsSimpleVariable = true,
            VariableType = variableInfo.VariableType,
            DefaultValue = variableInfo.DefaultValue,
            ClassName = variableInfo.Title ?? string.Empty
        };

        var setOp = new OperationInfoViewModel
        {
            Title = "SET",
            Type = OperationType.System,
            sysOp = SystemOperations.GET_SET,
            IsSimpleVariable = true,
            VariableType = variableInfo.VariableType,
            DefaultValue = variableInfo.DefaultValue,
            ClassName = variableInfo.Title ?? string.Empty
        };

        // Add them to the context menu
        MenuAvailableOperations.Clear();
        MenuAvailableOperations.Add(getOp);
        MenuAvailableOperations.Add(setOp);

        Close();

        // Set menu location and show it
        Location = targetLocation;
        IsVisible = true;
    }

    /// <summary>
    /// Hiding goes through the IsVisible setter, so Closed is raised.
    /// </summary>
    public void Close()
    {
        IsVisible = false;
    }

    /// <summary>
    /// The list the menu shows. OpenAt overwrites it from AvailableOperations, and the GET/SET
    /// openers replace it with two entries.
    /// </summary>
    public NodifyObservableCollection<OperationInfoViewModel> MenuAvailableOperations { get; }
    /// <summary>
    /// The full catalog: system nodes, Swagger nodes and any functions created in this session.
    /// </summary>
    public NodifyObservableCollection<OperationInfoViewModel> AvailableOperations { get; }
    /// <summary>
    /// API nodes loaded from the database. ImportSwagger replaces them, and the grouped view is
    /// rebuilt from them.
    /// </summary>
    public NodifyObservableCollection<OperationInfoViewModel> SwaggerOperations { get; }

    public NodifyObservableCollection<OperationInfoViewModel> AvailableModels { get; }
    public NodifyObservableCollection<OperationInfoViewModel> AvailableVariables { get; }
    public NodifyObservableCollection<OperationInfoViewModel> AvailableFunctions { get; }

    public INodifyCommand CreateOperationCommand { get; }
    public NodifyObservableCollection<SwaggerGroupViewModel> GroupedSwaggerOperations { get; } = new();
    public NodifyObservableCollection<OperationInfoViewModel> SystemNodes { get; } = new();

    /// <summary>
    /// Order matters here: each collection must exist before the loader that fills it runs, or the
    /// loader's Add would hit a null collection.
    /// </summary>
    public OperationsMenuViewModel(CalculatorViewModel calculator)
    {
        _calculator = calculator;

        var allOperationsList = new List<OperationInfoViewModel>();

        AvailableModels = new NodifyObservableCollection<OperationInfoViewModel>();
        AvailableVariables = new NodifyObservableCollection<OperationInfoViewModel>();
        AvailableFunctions = new NodifyObservableCollection<OperationInfoViewModel>();

        // Load saved variables from database
        LoadVariablesFromDb();

        // Each .cs file here becomes a model entry named after its file name without the
        // extension, so Person.cs gives the class Person. The file contents are not read.
        string customModelPath = Path.Combine(ProjectManager.ProjectDirectory, "CustomModels");
        Directory.CreateDirectory(customModelPath);

        var folderInfo = new DirectoryInfo(customModelPath);
        var files = folderInfo.GetFiles("*.cs");

        foreach (FileInfo file in files)
        {
            string className = Path.GetFileNameWithoutExtension(file.Name);

            // Create a sidebar node for each saved model file
            var modelNode = new OperationInfoViewModel
            {
                Title = className, // It displays the name "Person" or "Employee"
                IsModelNode = true,
                ClassName = className,
                Type = OperationType.System,
                sysOp = SystemOperations.GET_SET
            };

            // Add to the UI collection
            AvailableModels.Add(modelNode);
        }

        // The system nodes go to SystemNodes and into the combined list, which also receives the
        // Swagger nodes below.
        allOperationsList.AddRange(OperationFactory.GetSystemNodes());

        foreach (var node in allOperationsList)
            SystemNodes.Add(node);

        // --- Swagger Logic ---
        SwaggerOperations = new NodifyObservableCollection<OperationInfoViewModel>();
        LoadSwaggerNodesFromDb();
        RebuildGroupedSwaggerOperations();

        allOperationsList.AddRange(SwaggerOperations);

        // The two collections are built from the same list but are separate, so adding to one does
        // not change the other.
        AvailableOperations = new NodifyObservableCollection<OperationInfoViewModel>(allOperationsList);
        MenuAvailableOperations = new NodifyObservableCollection<OperationInfoViewModel>(allOperationsList);

        CreateOperationCommand = new DelegateCommand<OperationInfoViewModel>(CreateOperation);
        ImportSwaggerCommand = new DelegateCommand(ImportSwagger);
        AddVariableCommand = new DelegateCommand(AddVariable);
        CreateFunctionCommand = new DelegateCommand(CreateFunction);
        CreateModelCommand = new DelegateCommand(CreateModel);
    }

    /// <summary>
    /// Adds to AvailableModels on the UI thread. When called from another thread, it blocks on
    /// Dispatcher.Invoke until the add is done.
    /// </summary>
    public void AddNewModel(OperationInfoViewModel opModel)
    {
        if (Application.Current.Dispatcher.CheckAccess())
        {
            AvailableModels.Add(opModel);
        }
        else
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                AvailableModels.Add(opModel);
            });
        }
    }

    public INodifyCommand ImportSwaggerCommand { get; }
    public INodifyCommand AddVariableCommand { get; }
    public INodifyCommand CreateFunctionCommand { get; }
    public INodifyCommand CreateModelCommand { get; }

    /// <summary>
    /// On confirm, writes a class with one auto-property per dialog property to
    /// CustomModels/&lt;name&gt;.cs and adds a sidebar entry. The duplicate check compares only
    /// against titles already in AvailableModels, so a file that exists without an entry would be
    /// overwritten.
    /// </summary>
    private void CreateModel()
    {
        var dialog = new CreateModelDialog
        {
            Owner = Application.Current.MainWindow
        };

        if (dialog.ShowDialog() == true)
        {
            string className = dialog.ModelName;

            // Check for duplicates
            if (AvailableModels.Any(m => m.Title == className))
            {
                MessageBox.Show($"A model named '{className}' already exists.", "Duplicate Model", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 1. Prepare Path & Directory
            string customModelPath = Path.Combine(ProjectManager.ProjectDirectory, "CustomModels");
            Directory.CreateDirectory(customModelPath);

            // 2. Generate Class Code
            var sb = new StringBuilder();
            // For a model Person with a property string Name, this builds "public class Person",
            // then "{", then a tab and "public string Name { get; set; }", then "}".
            sb.AppendLine($"public class {className}");
            sb.AppendLine("{");

            foreach (var prop in dialog.Properties)
            {
                sb.AppendLine($"\tpublic {prop.Type} {prop.Name} {{ get; set; }}");
            }

            sb.AppendLine("}");
            string code = sb.ToString();

            // 3. Save to File
            File.WriteAllText(Path.Combine(customModelPath, className + ".cs"), code);

            // 4. Create the Sidebar Node
            var opModel = new OperationInfoViewModel
            {
                Title = className,
                IsModelNode = true, // << IMPORTANT
                Type = OperationType.System,
                sysOp = SystemOperations.GET_SET,
                ClassName = className
            };

            AvailableModels.Add(opModel);
        }
    }
    /// <summary>
    /// The new function is added to AvailableFunctions and AvailableOperations but not to
    /// MenuAvailableOperations, so it shows in the menu after the next OpenAt. The input and output
    /// lists are copied from the dialog, so later changes to the dialog's lists do not affect the
    /// node.
    /// </summary>
    private void CreateFunction()
    {
        var dialog = new CreateFunctionDialog
        {
            Owner = Application.Current.MainWindow
        };

        if (dialog.ShowDialog() == true)
        {
            string funcName = dialog.FunctionName;

            // Check for duplicates
            if (AvailableFunctions.Any(f => f.Title == funcName))
            {
                MessageBox.Show($"A function named '{funcName}' already exists.", "Duplicate Function", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Create the function operation
            var funcNode = new OperationInfoViewModel
            {
                Title = funcName,
                Type = OperationType.System,
                sysOp = SystemOperations.FUNCTION,
                IsFlowNode = true,
                IsFunction = true,
                FunctionInputs = new System.Collections.Generic.List<FunctionParameterInfo>(dialog.InputParameters),
                FunctionOutputs = new System.Collections.Generic.List<FunctionParameterInfo>(dialog.OutputParameters)
            };

            // 1. Add to Custom Functions folder
            AvailableFunctions.Add(funcNode);

            // 2. Add to Nodes folder so it can be spawned on canvas
            AvailableOperations.Add(funcNode);
        }
    }

    /// <summary>
    /// The name must be unique among AvailableVariables titles. The in-memory entry is added before
    /// the database insert, so a failing insert leaves it visible for this session only.
    /// </summary>
    private void AddVariable()
    {
        var dialog = new AddVariableDialog
        {
            Owner = Application.Current.MainWindow
        };

        if (dialog.ShowDialog() == true)
        {
            string varName = dialog.VariableName;
            string varType = dialog.VariableType;
            string defaultValue = dialog.DefaultValue;

            // Check for duplicates
            if (AvailableVariables.Any(v => v.Title == varName))
            {
                MessageBox.Show($"A variable named '{varName}' already exists.", "Duplicate Variable", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var variableInfo = CreateVariableInfo(varName, varType, defaultValue);
            AvailableVariables.Add(variableInfo);

            // Save to database
            SaveVariableToDb(varName, varType, defaultValue);
        }
    }

    /// <summary>
    /// Builds the sidebar entry for a variable, used both by the dialog path and when loading from
    /// the database, so the two produce the same kind of entry.
    /// </summary>
    private OperationInfoViewModel CreateVariableInfo(string name, string varType, string defaultValue)
    {
        return new OperationInfoViewModel
        {
            Title = name,
            Type = OperationType.System,
            sysOp = SystemOperations.GET_SET,
            IsSimpleVariable = true,
            VariableType = varType,
            DefaultValue = defaultValue,
            IsModelNode = false
        };
    }

    private void SaveVariableToDb(string name, string varType, string defaultValue)
    {
        // The helper is disposed at the end of this method, because of the using declaration.
        using var db = new LiteDbHelper<VariableModel>("Variables");
        db.Insert(new VariableModel { Name = name, VariableType = varType, DefaultValue = defaultValue });
    }

    /// <summary>
    /// Any exception ends loading quietly. Variables read before the failure stay in
    /// AvailableVariables.
    /// </summary>
    private void LoadVariablesFromDb()
    {
        try
        {
            using var db = new LiteDbHelper<VariableModel>("Variables");
            var variables = db.FindAll();

            foreach (var variable in variables)
            {
                var variableInfo = CreateVariableInfo(variable.Name, variable.VariableType, variable.DefaultValue);
                AvailableVariables.Add(variableInfo);
            }
        }
        catch
        {
            // Silent fail on load
        }
    }

    /// <summary>
    /// Order of steps: parse the file (which also writes model files and adds model entries),
    /// replace the stored rows for this file name, take every old Swagger node out of both
    /// operation lists, reload all stored nodes and put them back, then regroup. Because the reload
    /// reads every stored row, nodes from other imported files are kept. A failure in any step is
    /// shown in a message box. Steps that already ran are not undone.
    /// </summary>
    private void ImportSwagger()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "JSON files (*.json)|*.json|Text files (*.txt)|*.txt|All files (*.*)|*.*",
            Title = "Import Swagger JSON File"
        };

        if (dialog.ShowDialog() == true)
        {
            try
            {
                var swaggerNodes = ParseSwaggerFile(dialog.FileName);
                string swaggerFileName = Path.GetFileName(dialog.FileName);

                // Save to database
                SaveSwaggerNodesToDb(swaggerNodes, swaggerFileName);

                foreach (var old in SwaggerOperations.ToList())
                {
                    AvailableOperations.Remove(old);
                    MenuAvailableOperations.Remove(old);
                }
                SwaggerOperations.Clear();
                LoadSwaggerNodesFromDb();

                foreach (var node in SwaggerOperations)
                {
                    // Stored nodes go into all three lists so they are available at once, without
                    // reopening the menu.
                    AvailableOperations.Add(node);
                    MenuAvailableOperations.Add(node);
                }

                RebuildGroupedSwaggerOperations();

                // The count is the number of endpoints parsed from this file, not the total loaded
                // from the database.
                MessageBox.Show($"Successfully imported {swaggerNodes.Count} API endpoints from Swagger.", "Import Swagger", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to parse Swagger file: {ex.Message}", "Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Creates one API node per path and HTTP method. Title is the path, OPType is the method key,
    /// and the group is the first tag or else a name taken from the path. createdModels is shared
    /// across all operations of this import, so a response class used by several endpoints is
    /// generated once.
    /// </summary>
    private List<OperationInfoViewModel> ParseSwaggerFile(string jsonFilePath)
    {
        var swaggerNodes = new List<OperationInfoViewModel>();

        // Parse the OpenAPI document
        var document = OpenApiDocument.FromFileAsync(jsonFilePath).Result;

        // Track models already created in this import to avoid duplicates
        var createdModels = new HashSet<string>();

        foreach (var path in document.Paths)
        {
            foreach (var operation in path.Value)
            {
                // Extract group from swagger tag, fallback to path segment
                string? tag = operation.Value.Tags?.Count > 0 ? operation.Value.Tags[0] : null;
                string group = !string.IsNullOrEmpty(tag) ? tag : ExtractGroupFromPath(path.Key);

                var nodeInfo = new OperationInfoViewModel
                {
                    Title = path.Key,
                    OPType = operation.Key,
                    Type = OperationType.API,
                    SwaggerGroup = group
                };

                // Extract input parameters
                var seenInputNames = new HashSet<string>();
                // Parameters are kept by name only, and a name seen twice (for example in both
                // path and query) becomes a single input.
                foreach (var param in operation.Value.Parameters)
                {
                    if (seenInputNames.Add(param.Name))
                    {
                        nodeInfo.Input.Add(param.Name);
                    }
                }

                // Extract and generate response model class
                string responseClassName = ExtractResponseModel(operation.Value, path.Key, operation.Key, createdModels);
                nodeInfo.ResponseModelClassName = responseClassName;

                // Add output
                nodeInfo.Output.Add("");

                swaggerNodes.Add(nodeInfo);
            }
        }

        return swaggerNodes;
    }

    /// <summary>
    /// Extracts the response schema from a Swagger operation, generates a C# model file,
    /// and registers it in the Models section. Returns the class name or empty string.
    /// </summary>
    private string ExtractResponseModel(OpenApiOperation operation, string path, string httpMethod, HashSet<string> createdModels)
    {
        try
        {
            // Try common success status codes
            foreach (var statusCode in new[] { "200", "201", "default" })
            {
                if (!operation.Responses.ContainsKey(statusCode))
                    continue;

                var response = operation.Responses[statusCode];
                JsonSchema? schema = response.Schema;

                // OpenAPI 3.0: schema may be inside response.Content[mediaType].Schema
                if (schema == null && response.Content != null && response.Content.Count > 0)
                {
                    if (response.Content.TryGetValue("application/json", out var jsonContent))
                        schema = jsonContent.Schema;
                    else
                        schema = response.Content.Values.FirstOrDefault()?.Schema;
                }

                if (schema == null)
                    continue;

                // ActualSchema resolves a $ref to the schema it points to. The null fallback keeps
                // the schema as it is.
                var actualSchema = schema.ActualSchema ?? schema;

                // Handle array response types - unwrap item schema
                var itemSchema = actualSchema;
                bool isArray = false;
                // For an array response the item schema becomes the model, and the returned type
                // is wrapped later. Items of type User give "List<User>".
                if (actualSchema.Type == JsonObjectType.Array && actualSchema.Item != null)
                {
                    itemSchema = actualSchema.Item.ActualSchema ?? actualSchema.Item;
                    isArray = true;
                }
                itemSchema = itemSchema.ActualSchema ?? itemSchema;

                // Derive class name: from schema title/reference, or from path + method
                string className = !string.IsNullOrEmpty(itemSchema.Title) ? itemSchema.Title
                                 : !string.IsNullOrEmpty(itemSchema.DocumentPath) ? Path.GetFileNameWithoutExtension(itemSchema.DocumentPath)
                                 : DeriveClassName(path, httpMethod);

                // Clean up auto-generated names like "swagger" or "openapi"
                if (string.IsNullOrEmpty(className) || className == "swagger" || className == "openapi")
                    className = DeriveClassName(path, httpMethod);

                // Sanitize: remove characters not valid in C# identifiers
                className = SanitizeClassName(className);

                var properties = itemSchema.ActualProperties;
                // Schemas without properties, such as a plain string response, produce no class,
                // and the next status code is tried.
                if (string.IsNullOrEmpty(className) || properties == null || properties.Count == 0)
                    continue;

                // Generate model file and register it (skip if already created or already listed)
                if (createdModels.Add(className) && !AvailableModels.Any(m => m.Title == className))
                {
                    GenerateModelFromSchema(className, itemSchema);

                    var modelNode = new OperationInfoViewModel
                    {
                        Title = className,
                        IsModelNode = true,
                        Type = OperationType.System,
                        sysOp = SystemOperations.GET_SET,
                        ClassName = className
                    };
                    AddNewModel(modelNode);
                }

                return isArray ? $"List<{className}>" : className;
            }
        }
        catch
        {
            // Silently fail - response model is optional
        }

        // Reached when no status code gives a usable schema or an exception occurs. The node then
        // has an empty ResponseModelClassName.
        return string.Empty;
    }

    /// <summary>
    /// Writes a C# model class file from a JsonSchema definition.
    /// </summary>
    private void GenerateModelFromSchema(string className, JsonSchema schema)
    {
        // File.WriteAllText replaces an existing file of the same name.
        string customModelPath = Path.Combine(ProjectManager.ProjectDirectory, "CustomModels");
        Directory.CreateDirectory(customModelPath);

        var sb = new StringBuilder();
        sb.AppendLine($"public class {className}");
        sb.AppendLine("{");

        // Falls back to the declared Properties when the resolved ActualProperties are null or
        // empty.
        IEnumerable<KeyValuePair<string, JsonSchemaProperty>> properties = schema.ActualProperties?.Count > 0 ? schema.ActualProperties : schema.Properties;
        foreach (var prop in properties)
        {
            string csharpType = MapJsonSchemaType(prop.Value);
            // JSON property keys are converted with Executor.ToPascalCase, so the generated
            // property names can differ from the JSON keys.
            string propName = Executor.ToPascalCase(prop.Key);
            sb.AppendLine($"\tpublic {csharpType} {propName} {{ get; set; }}");
        }

        sb.AppendLine("}");

        File.WriteAllText(Path.Combine(customModelPath, className + ".cs"), sb.ToString());
    }

    /// <summary>
    /// Maps a JSON schema property type to a C# type string.
    /// </summary>
    private static string MapJsonSchemaType(NJsonSchema.JsonSchemaProperty prop)
    {
        // Flags are tested in a fixed order, so a combined type picks the first match. String|Null
        // gives "string", and Integer|Number gives "int".
        var actual = prop.ActualSchema ?? prop;
        var type = actual.Type;

        if (type.HasFlag(JsonObjectType.String)) return "string";
        if (type.HasFlag(JsonObjectType.Integer)) return "int";
        if (type.HasFlag(JsonObjectType.Number)) return "double";
        if (type.HasFlag(JsonObjectType.Boolean)) return "bool";
        if (type.HasFlag(JsonObjectType.Array)) return "List<object>";
        if (type.HasFlag(JsonObjectType.Object)) return "object";

        // If type is None but has properties, it's an object
        if (type == JsonObjectType.None && actual.Properties.Count > 0)
            return "object";

        return "string"; // Default fallback
    }

    /// <summary>
    /// Derives a PascalCase class name from the API path and HTTP method.
    /// e.g. path="/users/{id}", method="get" → "GetUsersResponse"
    /// </summary>
    private static string DeriveClassName(string path, string httpMethod)
    {
        // Remove path parameters like {id} and split by /
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(s => !s.StartsWith("{"))
            .Select(s => Executor.ToPascalCase(s));

        return Executor.ToPascalCase(httpMethod) + string.Join("", segments) + "Response";
    }

    /// <summary>
    /// Removes invalid characters from a string to make it a valid C# identifier.
    /// </summary>
    private static string SanitizeClassName(string name)
    {
        // Keeps only letters, digits and underscores, so "User-Dto" becomes "UserDto". If nothing
        // is left, the result is empty and the caller skips the schema.
        return new string(name.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
    }

    /// <summary>
    /// Extracts a group name from a Swagger path by taking the first meaningful segment.
    /// e.g. "/api/user/GetUserRoles" → "User", "/weatherforecast" → "Weatherforecast"
    /// </summary>
    private static string ExtractGroupFromPath(string path)
    {
        // RemoveEmptyEntries ensures each segment has at least one character, so segment[0] cannot
        // be out of range. Only the first letter is uppercased and the rest is left as it is.
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (var segment in segments)
        {
            // Skip path params like {id} and common prefixes like "api"
            if (segment.StartsWith("{") || string.Equals(segment, "api", StringComparison.OrdinalIgnoreCase))
                continue;
            return char.ToUpper(segment[0]) + segment.Substring(1);
        }
        // Returned when the path is empty, is only "/", or has only "api" and parameter segments,
        // for example "/api/{id}".
        return "Other";
    }

    /// <summary>
    /// Regroups SwaggerOperations into GroupedSwaggerOperations based on SwaggerGroup property.
    /// </summary>
    private void RebuildGroupedSwaggerOperations()
    {
        // The grouped view is rebuilt from scratch each time, so it always mirrors
        // SwaggerOperations at the moment of the call.
        GroupedSwaggerOperations.Clear();

        // Nodes with no group fall under "Other", and groups are sorted by name with the default
        // string comparer.
        var groups = SwaggerOperations
            .GroupBy(op => string.IsNullOrEmpty(op.SwaggerGroup) ? "Other" : op.SwaggerGroup)
            .OrderBy(g => g.Key);

        foreach (var group in groups)
        {
            GroupedSwaggerOperations.Add(new SwaggerGroupViewModel
            {
                GroupName = group.Key,
                Operations = new NodifyObservableCollection<OperationInfoViewModel>(group.ToList())
            });
        }
    }

    private void SaveSwaggerNodesToDb(List<OperationInfoViewModel> nodes, string swaggerFileName)
    {
        // Only the file name is compared, so importing a different file with the same name
        // replaces the earlier file's rows.
        using var db = new LiteDbHelper<SwaggerNodeModel>("SwaggerNodes");

        // Remove previous nodes from same file to avoid duplicates on reimport
        db.DeleteMany(n => n.SwaggerFileName == swaggerFileName);

        foreach (var node in nodes)
        {
            db.Insert(new SwaggerNodeModel
            {
                Title = node.Title ?? string.Empty,
                OPType = node.OPType ?? string.Empty,
                InputNames = new List<string>(node.Input),
                SwaggerFileName = swaggerFileName,
                ResponseModelClassName = node.ResponseModelClassName ?? string.Empty,
                SwaggerGroup = node.SwaggerGroup ?? string.Empty
            });
        }
    }

    /// <summary>
    /// Appends to SwaggerOperations without clearing it, so callers clear it first when replacing.
    /// An exception stops loading quietly, and nodes added before it stay in the list.
    /// </summary>
    private void LoadSwaggerNodesFromDb()
    {
        try
        {
            using var db = new LiteDbHelper<SwaggerNodeModel>("SwaggerNodes");
            var storedNodes = db.FindAll();

            foreach (var model in storedNodes)
            {
                // Fallback for old nodes that don't have SwaggerGroup yet
                string group = model.SwaggerGroup;
                if (string.IsNullOrEmpty(group))
                    group = ExtractGroupFromPath(model.Title ?? "");

                var nodeInfo = new OperationInfoViewModel
                {
                    Title = model.Title,
                    OPType = model.OPType,
                    Type = OperationType.API,
                    SwaggerGroup = group
                };

                foreach (var inputName in model.InputNames)
                {
                    nodeInfo.Input.Add(inputName);
                }

                nodeInfo.ResponseModelClassName = model.ResponseModelClassName ?? string.Empty;
                nodeInfo.Output.Add("");
                SwaggerOperations.Add(nodeInfo);
            }
        }
        catch
        {
            // Silently fail on load - not critical
        }
    }

    /// <summary>
    /// The node is placed at the menu's Location, which is where the menu was opened. If a
    /// connection is being dragged, the new node's first output is used when the drag started from
    /// an input, and its first input otherwise. The link is made only if such a connector exists
    /// and the calculator allows it.
    /// </summary>
    private void CreateOperation(OperationInfoViewModel operationInfo)
    {
        OperationViewModel operation = OperationFactory.GetOperation(operationInfo);
        operation.Location = Location;

        _calculator.Operations.Add(operation);

        PendingConnectionViewModel pendingConnection = _calculator.PendingConnection;
        if (pendingConnection.IsVisible)
        {
            ConnectorViewModel? connectorTarget = pendingConnection.Source.IsInput
                ? operation.Output.FirstOrDefault()
                : operation.Input.FirstOrDefault();

            if (connectorTarget is not null && _calculator.CanCreateConnection(pendingConnection.Source, connectorTarget))
            {
                _calculator.CreateConnection(pendingConnection.Source, connectorTarget);
            }
        }

        // Closing after the add and any connection raises Closed.
        Close();
    }
}

using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using LiteDB;

namespace Nodify.Calculator;

/// <summary>One collection of the project's database (ProjectManager.DatabasePath), open until disposed.</summary>
public sealed class LiteDbHelper<T>(string collectionName) : IDisposable
{
    private readonly LiteDatabase _database = new(ProjectManager.DatabasePath);

    private ILiteCollection<T> Collection => _database.GetCollection<T>(collectionName);

    public void Insert(T item) => Collection.Insert(item);

    public IEnumerable<T> FindAll() => Collection.FindAll();

    public int DeleteMany(Expression<Func<T, bool>> predicate) => Collection.DeleteMany(predicate);

    public void Dispose() => _database.Dispose();
}

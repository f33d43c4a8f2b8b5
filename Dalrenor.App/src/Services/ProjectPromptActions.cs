/*
 * Choices a user gives for unlisted projects and for unsaved changes before leaving.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrenor.App.Services;

public enum UnlistedProjectsAction { AddToList, DeleteToRecycleBin }
public enum UnsavedChangesAction { Save, Discard, Cancel }

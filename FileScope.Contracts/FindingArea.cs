/*
 * Lists which part of the inspection a finding concerns, from the file and its name through to the
 * web marker.
 */
namespace FileScope.Contracts;

public enum FindingArea
{
    File,
    Name,
    Type,
    Extension,
    Hash,
    Signature,
    MarkOfTheWeb
}

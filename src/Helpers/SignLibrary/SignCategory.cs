namespace BRIREREL.Helpers.SignLibrary;

/// <summary>
/// The group a sign is offered under in the picker. Business is last: anything after the
/// first three is shown as business (<see cref="SignTemplate.CategoryName"/>).
/// </summary>
public enum SignCategory { Parking, Safety, Directions, Business }

/// <summary>One line of the operations' administrative trail.</summary>
public class AdminEvent { public System.DateTime Utc; public string Action, Detail, Actor; }

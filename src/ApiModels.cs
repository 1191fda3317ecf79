using System.Collections.Generic;
using UnityEngine;

// Answers of the lecture API, read with JsonUtility.

[System.Serializable]
public class LoginResponse
{
    public string token;
    public LoginUserData user;
}

[System.Serializable]
public class LoginUserData
{
    public int id;
    public string name;
    public string role;
    public SchoolData school_data;
}

[System.Serializable]
public class SchoolData
{
    public List<ClassInfo> classes;
}

[System.Serializable]
public class ClassInfo
{
    public int id;
    public string name;
}

[System.Serializable]
public class SchoolsResponse
{
    public List<School> data;
}

[System.Serializable]
public class School
{
    public string school_name;
    public string school_code;
    public List<ClassesName> classes;
}

[System.Serializable]
public class ClassesResponse
{
    public List<SchoolClass> school_classes;
}

[System.Serializable]
public class SchoolClass
{
    public int id;
    public string name;
}

[System.Serializable]
public class StartLectureResponse
{
    public LectureData lecture;
}

[System.Serializable]
public class ResponseData
{
    public VersionData data;
}

[System.Serializable]
public class VersionData
{
    public string version;
    public string url;
}

// Request bodies sent to the lecture API.

[System.Serializable]
public class MessageDataSave
{
    public string title;
    public int class_id;
    public int user_id;
    public string description;

    public MessageDataSave(string title, int classId, int userId, string description)
    {
        this.title = title;
        class_id = classId;
        user_id = userId;
        this.description = description;
    }
}

[System.Serializable]
public class LoginUser
{
    public string email;
    public string password;

    public LoginUser(string email, string password)
    {
        this.email = email;
        this.password = password;
    }

    public string ToJson() => JsonUtility.ToJson(this);
}

[System.Serializable]
public class LoginUserForceFully
{
    public string email;
    public string password;
    public bool force;

    public LoginUserForceFully(string email, string password, bool force)
    {
        this.email = email;
        this.password = password;
        this.force = force;
    }

    public string ToJson() => JsonUtility.ToJson(this);
}

[System.Serializable]
public class User
{
    public string name;
    public string email;
    public string password;
    public string role;
    public string enrollment;
    public string school_code;

    public User(string name, string email, string password, string role, string enrollment, string schoolCode)
    {
        this.name = name;
        this.email = email;
        this.password = password;
        this.role = role;
        this.enrollment = enrollment;
        school_code = schoolCode;
    }

    public string ToJson() => JsonUtility.ToJson(this);
}

[System.Serializable]
public class TeacherUser
{
    public string name;
    public string email;
    public string password;
    public string role;
    public string school_code;
    public string class_ids;

    public TeacherUser(string name, string email, string password, string role, string schoolCode, string classIdsCsv)
    {
        this.name = name;
        this.email = email;
        this.password = password;
        this.role = role;
        school_code = schoolCode;
        class_ids = classIdsCsv;
    }

    public string ToJson() => JsonUtility.ToJson(this);
}

[System.Serializable]
public class ForgotPassword
{
    public string email;

    public ForgotPassword(string email)
    {
        this.email = email;
    }

    public string ToJson() => JsonUtility.ToJson(this);
}

[System.Serializable]
public class UpdateJson
{
    public int user_id;
    public string description;

    public UpdateJson(int userId, string description)
    {
        user_id = userId;
        this.description = description;
    }

    public string ToJson() => JsonUtility.ToJson(this);
}

[System.Serializable]
public class UpdateClass
{
    public int user_id;
    public int[] classes;

    public UpdateClass(int userId, int[] classes)
    {
        user_id = userId;
        this.classes = classes;
    }

    public string ToJson() => JsonUtility.ToJson(this);
}

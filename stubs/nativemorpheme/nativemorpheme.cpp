// A plain stand-in for the Morpheme animation runtime and the engine's native glue around it,
// which can't be had here. It reads a small text network format instead of compiled .nmb
// bundles, and answers every call the C# module imports from what those files say and from the
// calls made on it. It plays no real animation: bones keep their bind pose until they are set.
//
// Network file: one record a line, '#' starts a comment, fields split by white space.
//   rig NAME                                   an animation rig; GetRigIndex is its 0-based order
//   bone NAME tx ty tz qx qy qz qw sx sy sz    a bone of the rig above, with its bind pose
//   node ID PARENTID NAME [TAG ...]            a network node (PARENTID -1 for none) and its tags;
//                                              the first node listed is active when a character starts
//   anim NODEID FILE                           the animation that node plays, FILE relative to the
//                                              network's folder, read through the file callbacks
//   message ID NAME NODEID                     sending it makes NODEID active and restarts its animation
//   animset NAME                               animation set names in order
//   physicsrig RIGNAME                         the physics rig of that animation rig, followed by:
//   part NAME <transform>                        a physics part (a transform is the 10 numbers above)
//   capsule <transform> HEIGHT RADIUS            a capsule of the part above
//   box <transform> EX EY EZ                     a box of the part above
//   joint NAME <axis quat> <reference quat> <pivot> PLANEMIN PLANEMAX TWISTMIN TWISTMAX CONE TAU
// An unknown first word, too few numbers or a record out of place rejects the whole network.
//
// Animation file, same rules:
//   duration SECONDS            the animation loops over this length
//   event TRACK NAME TIME       a discrete event
//   span TRACK START END        a duration event, active between the two times
//   predict MODEL FACTOR        a prediction model: Predict multiplies Float entries by FACTOR
//
// Network sync packet (scratch memory, freed by ResetMem): int32 parameter count, int32 message
// count, then per parameter int32 node id, int32 kind, three 32-bit values, then the message ids.
// Values travel exactly as they are: quantisation settings are kept but not applied.

#include <cmath>
#include <cstdarg>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <map>
#include <memory>
#include <mutex>
#include <set>
#include <sstream>
#include <string>
#include <vector>

namespace
{
struct Vec3 { float x, y, z; };
struct Vec4 { float x, y, z, w; };
struct Xform { Vec3 t; Vec4 q; Vec3 s; };
struct CapsuleShape { Xform transform; float height, radius; };
struct BoxShape { Xform transform; Vec3 extents; };
struct JointData { Vec4 axis, reference; Vec3 pivot; float planeMin, planeMax, twistMin, twistMax, cone, tau; };

struct PhysicsPart { std::string name; Xform transform; std::vector<CapsuleShape> capsules; std::vector<BoxShape> boxes; };
struct PhysicsJoint { std::string name; JointData data; };
struct PhysicsRig { std::vector<PhysicsPart> parts; std::vector<PhysicsJoint> joints; };

struct Bone { std::string name; Xform bind; };
struct Rig { std::string name; std::vector<Bone> bones; };
struct Node { int id, parent; std::string name; std::vector<std::string> tags; };
struct TimedEvent { int track, name; float time; };
struct Span { int track; float start, end; };
struct Animation { std::string file; float duration = 0; std::vector<TimedEvent> events; std::vector<Span> spans; std::map<std::string, float> models; };
struct Message { int id; std::string name; int node; };

struct Definition
{
    std::vector<Rig> rigs;
    std::vector<Node> nodes;
    std::map<int, Animation> animations;
    std::vector<Message> messages;
    std::vector<std::string> animSets;
    std::map<std::string, PhysicsRig> physicsRigs;
    std::vector<std::string> trackNames, eventNames;

    const Node* FindNode(int id) const
    {
        for (auto& node : nodes)
            if (node.id == id)
                return &node;
        return nullptr;
    }
    const Message* FindMessage(int id) const
    {
        for (auto& message : messages)
            if (message.id == id)
                return &message;
        return nullptr;
    }
    int NodeId(const char* name) const
    {
        for (auto& node : nodes)
            if (name && node.name == name)
                return node.id;
        return -1;
    }
    int RigIndex(const char* name) const
    {
        for (size_t i = 0; i < rigs.size(); ++i)
            if (name && rigs[i].name == name)
                return (int)i;
        return -1;
    }
};

struct CharacterDefHandle { std::shared_ptr<Definition> def; };
struct PhysicsRigHandle { const PhysicsRig* rig; };

struct System
{
    void* physicsWorld = nullptr;
    void* heapAllocator = nullptr;
    std::mutex scratchLock;
    std::vector<std::unique_ptr<std::vector<unsigned char>>> scratch;
};

enum Kind { FloatKind, IntKind, UIntKind, BoolKind, Vector3Kind, KindCount };
struct ControlParam { unsigned setKinds = 0; unsigned values[KindCount][3] = {}; };
struct Event { int track, name; float value; bool discrete; };

struct Character
{
    System* system;
    bool active = true;
    int threadId = 0;
    std::shared_ptr<Definition> def;
    int rig = -1;
    std::vector<Xform> bones;
    Vec3 controllerPos{}, visualPos{};
    Vec4 controllerQuat{0, 0, 0, 1}, visualQuat{0, 0, 0, 1};
    float scale = 1;
    int activeNode = -1;
    float time = 0;
    std::map<int, float> playbackRates;
    std::vector<Event> events;
    std::vector<int> sentMessages, broadcastMessages;
    std::map<int, ControlParam> params;
    bool updateBoneTransforms = true, updateTrajectory = true, gravity = true;
    bool serialization = false, serializeAllParams = false;
    std::set<int> serializedParams, serializedMessages;
    std::vector<int> queuedMessages;
    size_t packetSize = 0;
};

typedef void (*BeginProfilingFunc)(const char*);
typedef void (*EndProfilingFunc)();
typedef void (*LogWarningFunc)(const char*);
typedef void (*OpenAnimFileFunc)(const char*);
typedef int (*GetAnimFileSizeFunc)(const char*);
typedef void* (*GetAnimFileFunc)(const char*);
typedef void (*CloseAnimFileFunc)(const char*);

BeginProfilingFunc beginProfiling;
EndProfilingFunc endProfiling;
LogWarningFunc logWarning;
OpenAnimFileFunc openAnimFile;
GetAnimFileSizeFunc getAnimFileSize;
GetAnimFileFunc getAnimFile;
CloseAnimFileFunc closeAnimFile;

bool systemInitialized = false;
thread_local bool threadInitialized = false;
int morphemeThreadCount = 2;

void Warn(const char* format, ...)
{
    char text[512];
    va_list args;
    va_start(args, format);
    vsnprintf(text, sizeof text, format, args);
    va_end(args);
    if (logWarning)
        logWarning(text);
}

// Splits a text into records of fields, comments and blank lines dropped.
std::vector<std::vector<std::string>> Records(const char* text, size_t size)
{
    std::vector<std::vector<std::string>> records;
    std::istringstream lines(std::string(text, size));
    std::string line;
    while (std::getline(lines, line))
    {
        std::istringstream words(line.substr(0, line.find('#')));
        std::vector<std::string> fields;
        std::string word;
        while (words >> word)
            fields.push_back(word);
        if (!fields.empty())
            records.push_back(fields);
    }
    return records;
}

// Reads count numbers from fields[from...]; false when there are too few or one is not a number.
bool Numbers(const std::vector<std::string>& fields, size_t from, size_t count, float* out)
{
    if (fields.size() < from + count)
        return false;
    for (size_t i = 0; i < count; ++i)
    {
        char* end;
        out[i] = strtof(fields[from + i].c_str(), &end);
        if (*end != 0)
            return false;
    }
    return true;
}

// A record's numbers read as one of the float structures above.
template <typename T>
T As(const float* numbers)
{
    T value;
    memcpy(&value, numbers, sizeof value);
    return value;
}

int NameId(std::vector<std::string>& table, const std::string& name)
{
    for (size_t i = 0; i < table.size(); ++i)
        if (table[i] == name)
            return (int)i + 1;
    table.push_back(name);
    return (int)table.size();
}

Definition* ParseNetwork(const char* text, size_t size)
{
    auto def = std::make_unique<Definition>();
    PhysicsRig* physicsRig = nullptr;
    for (auto& f : Records(text, size))
    {
        const std::string& word = f[0];
        float n[20];
        if (word == "rig" && f.size() >= 2)
            def->rigs.push_back(Rig{f[1], {}});
        else if (word == "bone" && !def->rigs.empty() && Numbers(f, 2, 10, n))
            def->rigs.back().bones.push_back(Bone{f[1], As<Xform>(n)});
        else if (word == "node" && Numbers(f, 1, 2, n) && f.size() >= 4 && n[0] >= 0 && n[0] < 65536)
            def->nodes.push_back(Node{(int)n[0], (int)n[1], f[3], std::vector<std::string>(f.begin() + 4, f.end())});
        else if (word == "anim" && Numbers(f, 1, 1, n) && f.size() >= 3)
            def->animations[(int)n[0]].file = f[2];
        else if (word == "message" && Numbers(f, 1, 1, n) && Numbers(f, 3, 1, n + 1))
            def->messages.push_back(Message{(int)n[0], f[2], (int)n[1]});
        else if (word == "animset" && f.size() >= 2)
            def->animSets.push_back(f[1]);
        else if (word == "physicsrig" && f.size() >= 2)
            physicsRig = &def->physicsRigs[f[1]];
        else if (word == "part" && physicsRig && Numbers(f, 2, 10, n))
            physicsRig->parts.push_back(PhysicsPart{f[1], As<Xform>(n), {}, {}});
        else if (word == "capsule" && physicsRig && !physicsRig->parts.empty() && Numbers(f, 1, 12, n))
            physicsRig->parts.back().capsules.push_back(CapsuleShape{As<Xform>(n), n[10], n[11]});
        else if (word == "box" && physicsRig && !physicsRig->parts.empty() && Numbers(f, 1, 13, n))
            physicsRig->parts.back().boxes.push_back(BoxShape{As<Xform>(n), Vec3{n[10], n[11], n[12]}});
        else if (word == "joint" && physicsRig && Numbers(f, 2, 17, n))
            physicsRig->joints.push_back(PhysicsJoint{f[1], As<JointData>(n)});
        else
            return nullptr;
    }
    return def.release();
}

void ParseAnimation(Definition& def, Animation& animation, const char* text, size_t size)
{
    for (auto& f : Records(text, size))
    {
        float n[2];
        if (f[0] == "duration" && Numbers(f, 1, 1, n))
            animation.duration = n[0];
        else if (f[0] == "event" && Numbers(f, 3, 1, n))
            animation.events.push_back(TimedEvent{NameId(def.trackNames, f[1]), NameId(def.eventNames, f[2]), n[0]});
        else if (f[0] == "span" && Numbers(f, 2, 2, n))
            animation.spans.push_back(Span{NameId(def.trackNames, f[1]), n[0], n[1]});
        else if (f[0] == "predict" && Numbers(f, 2, 1, n))
            animation.models[f[1]] = n[0];
        else
            Warn("Animation file %s: unknown or incomplete record '%s'", animation.file.c_str(), f[0].c_str());
    }
}

const Animation* FindAnimation(const Definition* def, int nodeId)
{
    if (!def)
        return nullptr;
    auto it = def->animations.find(nodeId);
    return it == def->animations.end() ? nullptr : &it->second;
}

const char* NameFromTable(const std::vector<std::string>& table, int id)
{
    return id >= 1 && id <= (int)table.size() ? table[id - 1].c_str() : nullptr;
}

// The active node and its ancestors.
std::vector<int> ActiveNodes(const Character& c)
{
    std::vector<int> active;
    const Node* node = c.def ? c.def->FindNode(c.activeNode) : nullptr;
    while (node && active.size() <= c.def->nodes.size())
    {
        active.push_back(node->id);
        node = c.def->FindNode(node->parent);
    }
    return active;
}

void Advance(Character& c, float deltaTime)
{
    if (!threadInitialized)
        Warn("Morpheme character updated on a thread that never called ThreadInit");
    if (!c.def || !c.active)
        return;
    c.broadcastMessages.swap(c.sentMessages);
    c.sentMessages.clear();
    c.events.clear();
    const Animation* animation = FindAnimation(c.def.get(), c.activeNode);
    if (!animation)
        return;
    auto rate = c.playbackRates.find(c.activeNode);
    float step = deltaTime * (rate == c.playbackRates.end() ? 1.0f : rate->second);
    float from = c.time, to = c.time + step;
    bool wrapped = animation->duration > 0 && to >= animation->duration;
    bool everything = animation->duration > 0 && step >= animation->duration;
    if (wrapped)
        to = std::fmod(to, animation->duration);
    for (auto& e : animation->events)
    {
        bool passed = wrapped ? (e.time > from || e.time <= to) : (e.time > from && e.time <= to);
        if (passed || everything)
            c.events.push_back(Event{e.track, e.name, e.time, true});
    }
    for (auto& span : animation->spans)
        if (span.start <= to && to < span.end)
            c.events.push_back(Event{span.track, 0, span.start, false});
    c.time = to;
}

bool Send(Character& c, int messageId)
{
    const Message* message = c.def ? c.def->FindMessage(messageId) : nullptr;
    if (!message)
    {
        Warn("Unknown message id %d", messageId);
        return false;
    }
    c.activeNode = message->node;
    c.time = 0;
    c.sentMessages.push_back(messageId);
    if (c.serialization && c.serializedMessages.count(messageId))
        c.queuedMessages.push_back(messageId);
    return true;
}

// The control parameter of a declared node, or null with a warning.
ControlParam* Param(Character& c, int nodeId)
{
    if (!c.def || !c.def->FindNode(nodeId))
    {
        Warn("Unknown control parameter node id %d", nodeId);
        return nullptr;
    }
    return &c.params[nodeId];
}

void SetParam(Character& c, int nodeId, Kind kind, const void* value, size_t size)
{
    if (ControlParam* param = Param(c, nodeId))
    {
        param->setKinds |= 1u << kind;
        memcpy(param->values[kind], value, size);
    }
}

template <typename T>
T GetParam(Character& c, int nodeId, Kind kind)
{
    T value{};
    if (ControlParam* param = Param(c, nodeId))
        memcpy(&value, param->values[kind], sizeof value);
    return value;
}

template <typename T>
void CopyBones(const Character& c, int count, void* out, T Xform::*part)
{
    for (int i = 0; i < count && i < (int)c.bones.size(); ++i)
        ((T*)out)[i] = c.bones[i].*part;
}
}

#define EXPORT extern "C" __attribute__((visibility("default")))
#define CHARACTER (*(Character*)self)

// ---- MorphemeSystemComponent ----

EXPORT void* MorphemeSystemComponent_Construct() { return new System(); }
EXPORT void MorphemeSystemComponent_Destruct(void* self) { delete (System*)self; }

EXPORT void MorphemeSystemComponent_SetNativeCallbacks(BeginProfilingFunc begin, EndProfilingFunc end, LogWarningFunc warning)
{
    beginProfiling = begin;
    endProfiling = end;
    logWarning = warning;
}

EXPORT void MorphemeSystemComponent_SystemInit() { systemInitialized = true; }
EXPORT void MorphemeSystemComponent_SystemQuit() { systemInitialized = false; }
EXPORT void MorphemeSystemComponent_ThreadInit() { threadInitialized = true; }
EXPORT void MorphemeSystemComponent_ThreadQuit() { threadInitialized = false; }

EXPORT void MorphemeSystemComponent_Initialize_private(void* self, void* physicsWorld, void* heapAllocator)
{
    if (!systemInitialized)
        Warn("Morpheme initialized before SystemInit");
    ((System*)self)->physicsWorld = physicsWorld;
    ((System*)self)->heapAllocator = heapAllocator;
}

EXPORT void MorphemeSystemComponent_DeInitialize_private(void* self)
{
    ((System*)self)->physicsWorld = nullptr;
    ((System*)self)->heapAllocator = nullptr;
}

EXPORT bool MorphemeSystemComponent_IsInitialized(void* self) { return ((System*)self)->physicsWorld != nullptr; }

EXPORT void MorphemeSystemComponent_ResetMem(void* self)
{
    std::lock_guard<std::mutex> lock(((System*)self)->scratchLock);
    ((System*)self)->scratch.clear();
}

EXPORT int MorphemeSystemComponent_GetMorphemeThreadCount() { return morphemeThreadCount; }
EXPORT void MorphemeSystemComponent_SetMorphemeThreadCount(int threadCount) { morphemeThreadCount = threadCount; }

EXPORT const char* MorphemeSystemComponent_GetFormatedNetworkFilename(void*)
{
    static const unsigned short one = 1;
    static const std::string name = std::string(*(const unsigned char*)&one ? "LE" : "BE") + (sizeof(void*) == 8 ? "64" : "32");
    return name.c_str();
}

static void Simulation(void* self, const char* scope)
{
    if (beginProfiling)
        beginProfiling(scope);
    if (!MorphemeSystemComponent_IsInitialized(self))
        Warn("%s called before Initialize", scope);
    if (endProfiling)
        endProfiling();
}

EXPORT void MorphemeSystemComponent_PreSimulationPhysics(void* self, float) { Simulation(self, "PreSimulationPhysics"); }
EXPORT void MorphemeSystemComponent_PostSimulationPhysics(void* self, float) { Simulation(self, "PostSimulationPhysics"); }

// ---- CharacterDef ----

EXPORT void CharacterDef_SetNativeCallbacks(OpenAnimFileFunc open, GetAnimFileSizeFunc size, GetAnimFileFunc get, CloseAnimFileFunc close)
{
    openAnimFile = open;
    getAnimFileSize = size;
    getAnimFile = get;
    closeAnimFile = close;
}

EXPORT void* CharacterDef_CreateCharacterDef_private(const char* bundle, int bundleSize, const char*)
{
    return bundle && bundleSize >= 0 ? ParseNetwork(bundle, (size_t)bundleSize) : nullptr;
}

EXPORT void* CharacterDef_Construct(void* characterDef)
{
    return characterDef ? new CharacterDefHandle{std::shared_ptr<Definition>((Definition*)characterDef)} : nullptr;
}

EXPORT void CharacterDef_Destruct(void* self) { delete (CharacterDefHandle*)self; }

EXPORT int CharacterDef_GetRigIndex(void* self, const char* rigName) { return ((CharacterDefHandle*)self)->def->RigIndex(rigName); }

EXPORT void CharacterDef_LoadAnimations_private(void* self, const char* directory)
{
    Definition& def = *((CharacterDefHandle*)self)->def;
    for (auto& entry : def.animations)
    {
        std::string path = directory && *directory ? std::string(directory) + "/" + entry.second.file : entry.second.file;
        openAnimFile(path.c_str());
        int size = getAnimFileSize(path.c_str());
        const char* data = (const char*)getAnimFile(path.c_str());
        if (data && size > 0)
            ParseAnimation(def, entry.second, data, (size_t)size);
        closeAnimFile(path.c_str());
    }
}

EXPORT int CharacterDef_GetNodeIDFromNodeName(void* self, const char* nodeName) { return ((CharacterDefHandle*)self)->def->NodeId(nodeName); }

EXPORT void* CharacterDef_GetPhysicsRigDef_private(void* self, const char* rigName)
{
    auto& rigs = ((CharacterDefHandle*)self)->def->physicsRigs;
    auto it = rigName ? rigs.find(rigName) : rigs.end();
    return it == rigs.end() ? nullptr : &it->second;
}

EXPORT bool CharacterDef_Prediction_private(void* self, int nodeId, const char* modelName, const char* rigName, const int* dataTypes, Vec4* data, int count)
{
    const Definition* def = ((CharacterDefHandle*)self)->def.get();
    const Animation* animation = FindAnimation(def, nodeId);
    if (!animation || def->RigIndex(rigName) < 0 || !modelName || !animation->models.count(modelName))
        return false;
    float factor = animation->models.at(modelName);
    for (int i = 0; i < count; ++i)
        if (dataTypes[i] == FloatKind)
            data[i].x *= factor;
    return true;
}

// ---- PhysicsRigDef ----

EXPORT void* PhysicsRigDef_Construct(void* physicsRigDef) { return physicsRigDef ? new PhysicsRigHandle{(PhysicsRig*)physicsRigDef} : nullptr; }
EXPORT void PhysicsRigDef_Destruct(void* self) { delete (PhysicsRigHandle*)self; }

#define RIG (*((PhysicsRigHandle*)self)->rig)

EXPORT int PhysicsRigDef_GetNumberOfBones(void* self) { return (int)RIG.parts.size(); }
EXPORT const char* PhysicsRigDef_GetBoneName_private(void* self, int bone) { return RIG.parts.at(bone).name.c_str(); }
EXPORT Xform PhysicsRigDef_GetBoneTransform_private(void* self, int bone) { return RIG.parts.at(bone).transform; }
EXPORT int PhysicsRigDef_GetNumberOfCapsuleShapes(void* self, int bone) { return (int)RIG.parts.at(bone).capsules.size(); }
EXPORT void PhysicsRigDef_GetCapsule(void* self, int bone, int capsule, CapsuleShape* ret) { *ret = RIG.parts.at(bone).capsules.at(capsule); }
EXPORT int PhysicsRigDef_GetNumberOfBoxShapes(void* self, int bone) { return (int)RIG.parts.at(bone).boxes.size(); }
EXPORT void PhysicsRigDef_GetBox(void* self, int bone, int box, BoxShape* ret) { *ret = RIG.parts.at(bone).boxes.at(box); }
EXPORT int PhysicsRigDef_GetNumberOfJoints(void* self) { return (int)RIG.joints.size(); }
EXPORT const char* PhysicsRigDef_GetJointName_private(void* self, int joint) { return RIG.joints.at(joint).name.c_str(); }
EXPORT void PhysicsRigDef_GetJointData_private(void* self, int joint, JointData* ret) { *ret = RIG.joints.at(joint).data; }

// ---- MorphemeComponent: one character ----

EXPORT void* MorphemeComponent_Construct(void* morphemeSystem) { return new Character{(System*)morphemeSystem}; }
EXPORT void MorphemeComponent_Destruct(void* self) { delete (Character*)self; }
EXPORT void MorphemeComponent_SetActive(void* self, bool active) { CHARACTER.active = active; }
EXPORT void MorphemeComponent_SetMorphemeThreadId(void* self, int idx) { CHARACTER.threadId = idx; }

EXPORT bool MorphemeComponent_CreateMorphemeCharacter_private(void* self, void* characterDef, const char* rigName, float px, float py, float pz, float qx, float qy, float qz, float qw, float scale)
{
    Character& c = CHARACTER;
    int rig = characterDef ? ((CharacterDefHandle*)characterDef)->def->RigIndex(rigName) : -1;
    if (rig < 0)
        return false;
    c.def = ((CharacterDefHandle*)characterDef)->def;
    c.rig = rig;
    c.bones.clear();
    for (auto& bone : c.def->rigs[rig].bones)
        c.bones.push_back(bone.bind);
    c.controllerPos = c.visualPos = Vec3{px, py, pz};
    c.controllerQuat = c.visualQuat = Vec4{qx, qy, qz, qw};
    c.scale = scale;
    c.activeNode = c.def->nodes.empty() ? -1 : c.def->nodes[0].id;
    c.time = 0;
    return true;
}

EXPORT void MorphemeComponent_Terminate(void* self)
{
    Character& c = CHARACTER;
    c = Character{c.system};
}

EXPORT void MorphemeComponent_UpdateNetworkPreCharacterControllerThreaded(void* self, float deltaTime) { Advance(CHARACTER, deltaTime); }
EXPORT void MorphemeComponent_UpdateNetwork(void* self, float deltaTime) { Advance(CHARACTER, deltaTime); }
EXPORT void MorphemeComponent_UpdateNetworkCharacterControllerNotSafe(void*, float) {}
EXPORT void MorphemeComponent_UpdateNetworkPostCharacterControllerThreaded(void*, float) {}
EXPORT void MorphemeComponent_UpdateNetworkFinishNotSafe(void*, float) {}
EXPORT void MorphemeComponent_PostUpdateNetwork(void*) {}

// Bones and transforms

EXPORT int MorphemeComponent_GetBoneCount(void* self) { return (int)CHARACTER.bones.size(); }

EXPORT const char* MorphemeComponent_GetBoneName(void* self, int id)
{
    Character& c = CHARACTER;
    return c.def && id >= 0 && id < (int)c.bones.size() ? c.def->rigs[c.rig].bones[id].name.c_str() : nullptr;
}

EXPORT void MorphemeComponent_GetLocalBonePos_private(void* self, int id, Vec3* pos) { if (id >= 0 && id < (int)CHARACTER.bones.size()) *pos = CHARACTER.bones[id].t; }
EXPORT void MorphemeComponent_GetLocalBoneScale_private(void* self, int id, Vec3* scale) { if (id >= 0 && id < (int)CHARACTER.bones.size()) *scale = CHARACTER.bones[id].s; }
EXPORT void MorphemeComponent_GetLocalBoneQuat_private(void* self, int id, Vec4* q) { if (id >= 0 && id < (int)CHARACTER.bones.size()) *q = CHARACTER.bones[id].q; }
EXPORT void MorphemeComponent_GetLocalBonesPos_private(void* self, int count, Vec3* pos) { CopyBones(CHARACTER, count, pos, &Xform::t); }
EXPORT void MorphemeComponent_GetLocalBonesScale_private(void* self, int count, Vec3* scale) { CopyBones(CHARACTER, count, scale, &Xform::s); }
EXPORT void MorphemeComponent_GetLocalBonesQuat_private(void* self, int count, Vec4* q) { CopyBones(CHARACTER, count, q, &Xform::q); }

EXPORT void MorphemeComponent_UpdateBonesTransforms(void* self, const Xform* transforms)
{
    for (size_t i = 0; transforms && i < CHARACTER.bones.size(); ++i)
        CHARACTER.bones[i] = transforms[i];
}

EXPORT void MorphemeComponent_GetWorldPhysicControllerPos_private(void* self, Vec3* pos) { *pos = CHARACTER.controllerPos; }
EXPORT void MorphemeComponent_SetWorldPhysicControllerPos_private(void* self, const Vec3* pos) { CHARACTER.controllerPos = *pos; }
EXPORT void MorphemeComponent_GetWorldPhysicControllerQuat_private(void* self, Vec4* q) { *q = CHARACTER.controllerQuat; }
EXPORT void MorphemeComponent_SetWorldPhysicControllerQuat_private(void* self, const Vec4* q) { CHARACTER.controllerQuat = *q; }
EXPORT void MorphemeComponent_GetWorldVisualPos_private(void* self, Vec3* pos) { *pos = CHARACTER.visualPos; }
EXPORT void MorphemeComponent_SetWorldVisualPos_private(void* self, const Vec3* pos) { CHARACTER.visualPos = *pos; }
EXPORT void MorphemeComponent_GetWorldVisualQuat_private(void* self, Vec4* q) { *q = CHARACTER.visualQuat; }
EXPORT void MorphemeComponent_SetWorldVisualQuat_private(void* self, const Vec4* q) { CHARACTER.visualQuat = *q; }

EXPORT bool MorphemeComponent_GetUpdateBoneTransforms(void* self) { return CHARACTER.updateBoneTransforms; }
EXPORT void MorphemeComponent_SetUpdateBoneTransforms(void* self, bool update) { CHARACTER.updateBoneTransforms = update; }
EXPORT bool MorphemeComponent_GetUpdateTrajectory(void* self) { return CHARACTER.updateTrajectory; }
EXPORT void MorphemeComponent_SetUpdateTrajectory(void* self, bool update) { CHARACTER.updateTrajectory = update; }
EXPORT bool MorphemeComponent_GetControllerGravityEnabled(void* self) { return CHARACTER.gravity; }
EXPORT void MorphemeComponent_SetControllerGravityEnabled(void* self, bool enabled) { CHARACTER.gravity = enabled; }

// Nodes, animations and tags

EXPORT bool MorphemeComponent_IsInRagdoll(void* self)
{
    Character& c = CHARACTER;
    const Node* node = c.def ? c.def->FindNode(c.activeNode) : nullptr;
    if (node)
        for (auto& tag : node->tags)
            if (tag == "Ragdoll")
                return true;
    return false;
}

EXPORT float MorphemeComponent_GetAnimationDuration(void* self, int nodeId)
{
    const Animation* animation = FindAnimation(CHARACTER.def.get(), nodeId);
    return animation ? animation->duration : 0;
}

EXPORT const char* MorphemeComponent_GetAnimSetName(void* self, int index)
{
    Character& c = CHARACTER;
    return c.def && index >= 0 && index < (int)c.def->animSets.size() ? c.def->animSets[index].c_str() : nullptr;
}

EXPORT int MorphemeComponent_GetNodeIDFromNodeName(void* self, const char* nodeName) { return CHARACTER.def ? CHARACTER.def->NodeId(nodeName) : -1; }

EXPORT int MorphemeComponent_GetNodeIDsFromTagName_private(void* self, const char* tagName, int* nodeIds)
{
    int count = 0;
    if (CHARACTER.def && tagName)
        for (auto& node : CHARACTER.def->nodes)
            for (auto& tag : node.tags)
                if (tag == tagName)
                {
                    if (nodeIds)
                        nodeIds[count] = node.id;
                    ++count;
                    break;
                }
    return count;
}

EXPORT int MorphemeComponent_GetNodeIDFromTagName(void* self, const char* tagName)
{
    std::vector<int> nodeIds(MorphemeComponent_GetNodeIDsFromTagName_private(self, tagName, nullptr));
    MorphemeComponent_GetNodeIDsFromTagName_private(self, tagName, nodeIds.data());
    return nodeIds.empty() ? -1 : nodeIds[0];
}

EXPORT const char* MorphemeComponent_GetNodeNameFromNodeID(void* self, int nodeId)
{
    const Node* node = CHARACTER.def ? CHARACTER.def->FindNode(nodeId) : nullptr;
    return node ? node->name.c_str() : nullptr;
}

EXPORT int MorphemeComponent_GetActiveNodes_private(void* self, unsigned short* nodeIds, int maxLength)
{
    std::vector<int> active = ActiveNodes(CHARACTER);
    for (int i = 0; i < maxLength && i < (int)active.size(); ++i)
        nodeIds[i] = (unsigned short)active[i];
    return (int)active.size();
}

// Messages and events

EXPORT int MorphemeComponent_GetMessageId(void* self, const char* messageName)
{
    if (CHARACTER.def && messageName)
        for (auto& message : CHARACTER.def->messages)
            if (message.name == messageName)
                return message.id;
    return -1;
}

EXPORT bool MorphemeComponent_SendMessage(void* self, int messageId) { return Send(CHARACTER, messageId); }

EXPORT bool MorphemeComponent_SendScalingMessage(void* self, int messageId, const float* scaleValues, int count)
{
    if (!Send(CHARACTER, messageId))
        return false;
    if (scaleValues && count > 0)
        CHARACTER.playbackRates[CHARACTER.def->FindMessage(messageId)->node] = scaleValues[0];
    return true;
}

EXPORT int MorphemeComponent_GetBroadcastedMessageCount(void* self) { return (int)CHARACTER.broadcastMessages.size(); }

EXPORT void MorphemeComponent_GetBroadcastedMessageIDs(void* self, int* messageIds, int size)
{
    for (int i = 0; i < size && i < (int)CHARACTER.broadcastMessages.size(); ++i)
        messageIds[i] = CHARACTER.broadcastMessages[i];
}

EXPORT int MorphemeComponent_FillEventList(void* self) { return (int)CHARACTER.events.size(); }
EXPORT void MorphemeComponent_ClearEventList(void* self) { CHARACTER.events.clear(); }
EXPORT int MorphemeComponent_GetEventTrackId(void* self, int index) { return CHARACTER.events.at(index).track; }
EXPORT int MorphemeComponent_GetEventNameId(void* self, int index) { return CHARACTER.events.at(index).name; }
EXPORT float MorphemeComponent_GetEventValue(void* self, int index) { return CHARACTER.events.at(index).value; }
// Nothing is blended here, so every event has its full weight.
EXPORT float MorphemeComponent_GetEventBlendWeight(void* self, int index) { CHARACTER.events.at(index); return 1.0f; }
EXPORT bool MorphemeComponent_IsEventDiscrete(void* self, int index) { return CHARACTER.events.at(index).discrete; }
EXPORT const char* MorphemeComponent_GetEventTrackName(void* self, int id) { return CHARACTER.def ? NameFromTable(CHARACTER.def->trackNames, id) : nullptr; }
EXPORT const char* MorphemeComponent_GetEventName_private(void* self, int id) { return CHARACTER.def ? NameFromTable(CHARACTER.def->eventNames, id) : nullptr; }

// Control parameters

EXPORT void MorphemeComponent_SetFloat(void* self, int nodeId, float value) { SetParam(CHARACTER, nodeId, FloatKind, &value, sizeof value); }
EXPORT void MorphemeComponent_SetInt(void* self, int nodeId, int value) { SetParam(CHARACTER, nodeId, IntKind, &value, sizeof value); }
EXPORT void MorphemeComponent_SetUInt(void* self, int nodeId, unsigned value) { SetParam(CHARACTER, nodeId, UIntKind, &value, sizeof value); }
EXPORT void MorphemeComponent_SetBool(void* self, int nodeId, bool value) { SetParam(CHARACTER, nodeId, BoolKind, &value, sizeof value); }
EXPORT void MorphemeComponent_SetVector3_private(void* self, int nodeId, const Vec3* value) { SetParam(CHARACTER, nodeId, Vector3Kind, value, sizeof *value); }
EXPORT float MorphemeComponent_GetFloat(void* self, int nodeId) { return GetParam<float>(CHARACTER, nodeId, FloatKind); }
EXPORT int MorphemeComponent_GetInt(void* self, int nodeId) { return GetParam<int>(CHARACTER, nodeId, IntKind); }
EXPORT unsigned MorphemeComponent_GetUInt(void* self, int nodeId) { return GetParam<unsigned>(CHARACTER, nodeId, UIntKind); }
EXPORT bool MorphemeComponent_GetBool(void* self, int nodeId) { return GetParam<bool>(CHARACTER, nodeId, BoolKind); }
EXPORT void MorphemeComponent_GetVector3_private(void* self, int nodeId, Vec3* value) { *value = GetParam<Vec3>(CHARACTER, nodeId, Vector3Kind); }

// Network serialization

EXPORT void MorphemeComponent_InitNetworkSerialization(void* self) { CHARACTER.serialization = true; }
EXPORT bool MorphemeComponent_GetIsNetworkSerializationEnabled(void* self) { return CHARACTER.serialization; }
EXPORT void MorphemeComponent_InitNetworkSerializationPacket(void* self) { CHARACTER.queuedMessages.clear(); }
EXPORT void MorphemeComponent_ClearAllNetworkSerializationMessage(void* self) { CHARACTER.queuedMessages.clear(); }
EXPORT void MorphemeComponent_SetAllControlParamSerialization(void* self, bool serialize) { CHARACTER.serializeAllParams = serialize; }

static void MarkParam(Character& c, int nodeId, bool serialize)
{
    if (serialize)
        c.serializedParams.insert(nodeId);
    else
        c.serializedParams.erase(nodeId);
}

EXPORT void MorphemeComponent_SetControlParamSerializationDesc(void* self, int nodeId, bool serialize, bool, float, float, int) { MarkParam(CHARACTER, nodeId, serialize); }
EXPORT void MorphemeComponent_SetControlParamSerializationDescWithRange(void* self, int nodeId, bool serialize, bool, float, float, int) { MarkParam(CHARACTER, nodeId, serialize); }

EXPORT void MorphemeComponent_SetSerializeMessageID(void* self, int messageId, bool serialize)
{
    if (serialize)
        CHARACTER.serializedMessages.insert(messageId);
    else
        CHARACTER.serializedMessages.erase(messageId);
}

EXPORT void* MorphemeComponent_CreateNetworkSyncPacket(void* self)
{
    Character& c = CHARACTER;
    c.packetSize = 0;
    if (!c.serialization)
        return nullptr;
    std::vector<int> packet{0, (int)c.queuedMessages.size()};
    for (auto& entry : c.params)
        if (c.serializeAllParams || c.serializedParams.count(entry.first))
            for (int kind = 0; kind < KindCount; ++kind)
                if (entry.second.setKinds & (1u << kind))
                {
                    const unsigned* v = entry.second.values[kind];
                    packet.insert(packet.end(), {entry.first, kind, (int)v[0], (int)v[1], (int)v[2]});
                    ++packet[0];
                }
    packet.insert(packet.end(), c.queuedMessages.begin(), c.queuedMessages.end());
    c.queuedMessages.clear();
    auto memory = std::make_unique<std::vector<unsigned char>>((unsigned char*)packet.data(), (unsigned char*)(packet.data() + packet.size()));
    void* data = memory->data();
    c.packetSize = memory->size();
    std::lock_guard<std::mutex> lock(c.system->scratchLock);
    c.system->scratch.push_back(std::move(memory));
    return data;
}

EXPORT int MorphemeComponent_GetNetworkSyncPacketSize(void* self) { return (int)CHARACTER.packetSize; }

EXPORT void MorphemeComponent_SetNetworkSyncPacket(void* self, const int* packet)
{
    if (!packet)
        return;
    const int* entry = packet + 2;
    for (int i = 0; i < packet[0]; ++i, entry += 5)
        SetParam(CHARACTER, entry[0], (Kind)entry[1], entry + 2, sizeof(unsigned) * 3);
    for (int i = 0; i < packet[1]; ++i)
        Send(CHARACTER, entry[i]);
}

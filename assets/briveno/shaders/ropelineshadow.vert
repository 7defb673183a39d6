#version 330 core
layout(location = 0) in vec3 vertex;
uniform mat4 projectionMatrix, modelViewMatrix;

void main() { gl_Position = projectionMatrix * modelViewMatrix * vec4(vertex, 1.0); }
